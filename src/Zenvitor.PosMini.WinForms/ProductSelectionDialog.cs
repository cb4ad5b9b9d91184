/*
 * Shows a borderless modal dialog that lists several found products in a read-only grid and
 * returns the one the cashier picks. The constructor turns each product into an
 * ArticleSearchResultRow, builds the columns from those rows, lays out a header, the grid and a
 * footer, then binds the rows through a BindingSource and applies the theme once every control is
 * registered. Enter, a double-click and the add button all go through Confirm, which reads the
 * grid's current row. Escape and the close button go through CancelSelection. The _committed flag
 * makes the first confirmation final.
 */
using System.ComponentModel;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosMini.WinForms;

/// <summary>
/// Seleção explícita de um artigo quando a procura encontra vários produtos.
/// O diálogo nunca escolhe um artigo por defeito.
/// </summary>
internal sealed class ProductSelectionDialog : Form
{
    /// <summary>
    /// Sits between the row list and the grid, so each grid row's DataBoundItem is the
    /// ArticleSearchResultRow that Confirm reads back.
    /// </summary>
    private readonly BindingSource _source = new();
    private readonly PosThemeManager _themeManager;
    private readonly ArticleResultGrid _grid;
    /// <summary>
    /// Set once by a successful Confirm. After that, further Confirm or CancelSelection calls, such
    /// as a second key press while the form is closing, cannot overwrite SelectedProduct or
    /// DialogResult.
    /// </summary>
    private bool _committed;

    internal ProductSelectionDialog(
        IReadOnlyList<Product> products,
        PosThemeManager themeManager,
        string title = "Vários artigos encontrados")
    {
        _themeManager = themeManager;
        // Passes a delegate rather than the current colors, so the grid reads the theme's Brand
        // color each time it paints.
        _grid = new ArticleResultGrid(() => _themeManager.Colors);
        Text = title;
        ClientSize = new Size(1050, 650);
        MinimumSize = new Size(940, 540);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        KeyPreview = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Theme.Ignore(this);

        // Builds one row per product, in input order. The columns are not sortable, so the grid
        // keeps this order.
        var rows = products.Select(ArticleSearchResultRow.From).ToList();
        // Columns are added before the data source is set because AutoGenerateColumns is off and
        // binding relies on each column's DataPropertyName. The rows are passed in so that
        // optional columns are added only when some row has data for them.
        ConfigureGrid(rows);
        Controls.Add(BuildLayout(title));
        _source.DataSource = rows;
        _grid.DataSource = _source;
        // RowIndex is -1 for the column header, so double-clicking a header never confirms.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Confirm(); };
        _grid.CellClick += (_, e) =>
        {
            if (e.RowIndex >= 0) _grid.Rows[e.RowIndex].Selected = true;
        };
        // Makes the first row current only once the form is visible, when the bound rows exist and
        // the grid can take focus.
        Shown += (_, _) => SelectFirstRow();
        // Runs last so that it covers every control registered while the layout was built.
        _themeManager.Apply(this);
    }

    /// <summary>
    /// Stays null unless Confirm succeeded, and it is set only together with DialogResult.OK.
    /// </summary>
    internal Product? SelectedProduct { get; private set; }

    /// <summary>
    /// Catches Enter and Escape before the grid can, since on Enter the grid would otherwise move
    /// to the next row. Only the bare keys match, so Shift+Enter falls through to the base
    /// handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter) { Confirm(); return true; }
        if (keyData == Keys.Escape) { CancelSelection(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Three rows: a fixed 96-pixel header, the grid taking all remaining height, and a fixed
    /// 82-pixel footer.
    /// </summary>
    private Control BuildLayout(string title)
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
        layout.Controls.Add(BuildHeader(title), 0, 0);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 10, 20, 10), Margin = Padding.Empty };
        content.Controls.Add(_grid);
        layout.Controls.Add(content, 0, 1);
        layout.Controls.Add(BuildFooter(), 0, 2);
        _themeManager.Register(layout, PosThemeRole.Background);
        _themeManager.Register(content, PosThemeRole.Background);
        _themeManager.Register(_grid, PosThemeRole.Surface);
        return layout;
    }

    /// <summary>
    /// Three columns: a 54-pixel icon, the title taking the remaining width, and a 155-pixel close
    /// button.
    /// </summary>
    private Control BuildHeader(string dialogTitle)
    {
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(20, 12, 20, 12), Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155F));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var icon = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.CenterImage,
            Margin = Padding.Empty,
            Image = PosIconProvider.Get("products", _themeManager.Colors.Brand, 30)
        };
        var title = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        title.RowStyles.Add(new RowStyle(SizeType.Percent, 56F));
        title.RowStyles.Add(new RowStyle(SizeType.Percent, 44F));
        // Trims the title and upper-cases it with invariant rules, so the default title shows as
        // "VÁRIOS ARTIGOS ENCONTRADOS".
        var titleLabel = new Label { Dock = DockStyle.Fill, Text = dialogTitle.Trim().ToUpperInvariant(), Font = new Font("Segoe UI", 16F, FontStyle.Bold), TextAlign = ContentAlignment.BottomLeft, Margin = Padding.Empty };
        var subtitleLabel = new Label { Dock = DockStyle.Fill, Text = "Seleccione o artigo pretendido", Font = new Font("Segoe UI", 9.5F), TextAlign = ContentAlignment.TopLeft, Margin = Padding.Empty };
        title.Controls.Add(titleLabel, 0, 0);
        title.Controls.Add(subtitleLabel, 0, 1);

        var close = new PosActionButton("Fechar", "close", "ESC") { Dock = DockStyle.Fill, Margin = Padding.Empty };
        // Uses the same path as Escape, so once a product is committed the button does nothing.
        close.Click += (_, _) => CancelSelection();
        header.Controls.Add(icon, 0, 0);
        header.Controls.Add(title, 1, 0);
        header.Controls.Add(close, 2, 0);
        _themeManager.Register(header, PosThemeRole.BackgroundAlt);
        _themeManager.Register(title, PosThemeRole.BackgroundAlt);
        _themeManager.Register(titleLabel, PosThemeRole.Default);
        _themeManager.Register(subtitleLabel, PosThemeRole.SecondaryText);
        _themeManager.Register(close, PosThemeRole.Surface);
        return header;
    }

    private Control BuildFooter()
    {
        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(20, 10, 20, 14), Margin = Padding.Empty };
        // The 28/44/28 split centres the only button in the middle column. At the starting
        // 1050-pixel width, minus 40 pixels of padding, that column is about 444 pixels wide.
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var add = new PosActionButton("ADICIONAR ARTIGO", "plus", "ENTER") { Dock = DockStyle.Fill, Margin = Padding.Empty };
        add.Click += (_, _) => Confirm();
        footer.Controls.Add(add, 1, 0);
        _themeManager.Register(footer, PosThemeRole.Background);
        _themeManager.Register(add, PosThemeRole.PrimaryAction);
        return footer;
    }

    private void ConfigureGrid(IReadOnlyCollection<ArticleSearchResultRow> rows)
    {
        _grid.Dock = DockStyle.Fill;
        // Only the columns added below appear, even though the row type may have other properties.
        _grid.AutoGenerateColumns = false;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        // With whole-row selection and a single selection allowed, one row at most is highlighted,
        // matching the single CurrentRow that Confirm reads.
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        _grid.ColumnHeadersHeight = 46;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.RowTemplate.Height = 46;
        _grid.BorderStyle = BorderStyle.None;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.ScrollBars = ScrollBars.Vertical;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 10F);
        _grid.DefaultCellStyle.Font = new Font("Segoe UI", 10.5F);
        _grid.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);

        AddColumn(nameof(ArticleSearchResultRow.Code), "Código", 100, DataGridViewContentAlignment.MiddleLeft);
        // Reference, Unit and Stock columns appear only if at least one row has a value. Code,
        // Description, price and VAT columns always appear.
        if (rows.Any(row => !string.IsNullOrWhiteSpace(row.Reference)))
            AddColumn(nameof(ArticleSearchResultRow.Reference), "Referência/SKU", 130, DataGridViewContentAlignment.MiddleLeft);
        AddColumn(nameof(ArticleSearchResultRow.Description), "Descrição", 200, DataGridViewContentAlignment.MiddleLeft, fill: true);
        if (rows.Any(row => !string.IsNullOrWhiteSpace(row.Unit)))
            AddColumn(nameof(ArticleSearchResultRow.Unit), "Unidade", 80, DataGridViewContentAlignment.MiddleCenter);
        if (rows.Any(row => row.StockQuantity.HasValue))
            AddColumn(nameof(ArticleSearchResultRow.StockQuantity), "Stock", 110, DataGridViewContentAlignment.MiddleRight, "N3");
        // The quoted text is literal, and grouping and decimal symbols come from the current
        // culture. For example, 1234.5 shows as 1,234.50 Kz under an English culture.
        AddColumn(nameof(ArticleSearchResultRow.UnitPrice), "Preço unit.", 150, DataGridViewContentAlignment.MiddleRight, "#,##0.00 'Kz'");
        // The quotes keep % literal, so the value is not multiplied by 100. For example, 14 shows
        // as 14% and 6.5 shows as 6.5%.
        AddColumn(nameof(ArticleSearchResultRow.TaxPercentage), "IVA", 90, DataGridViewContentAlignment.MiddleCenter, "0.##'%'");
    }

    /// <summary>
    /// Binds a text column to the named row property. A fill column shares the leftover width but
    /// never shrinks below 180 pixels. Other columns keep a fixed width, because their minimum
    /// equals that width.
    /// </summary>
    private void AddColumn(string property, string header, int width, DataGridViewContentAlignment alignment, string? format = null, bool fill = false)
    {
        var style = new DataGridViewCellStyle { Alignment = alignment, Format = format };
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = property,
            DataPropertyName = property,
            HeaderText = header,
            Width = width,
            MinimumWidth = fill ? 180 : width,
            AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
            DefaultCellStyle = style,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
    }

    private void SelectFirstRow()
    {
        // With no rows there is no current row, so Confirm does nothing and only cancelling closes
        // the dialog.
        if (_grid.Rows.Count == 0) return;
        _grid.ClearSelection();
        // Setting CurrentCell is what moves CurrentRow, which Confirm reads. Marking the row as
        // Selected alone would not change it.
        _grid.CurrentCell = _grid.Rows[0].Cells[0];
        _grid.Rows[0].Selected = true;
        _grid.Focus();
    }

    private void Confirm()
    {
        // The pattern match also fails when there is no current row, so nothing is committed
        // without a bound row.
        if (_committed || _grid.CurrentRow?.DataBoundItem is not ArticleSearchResultRow row) return;
        _committed = true;
        // Set before DialogResult, so the caller can read it as soon as ShowDialog returns OK.
        SelectedProduct = row.SourceItem;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void CancelSelection()
    {
        if (_committed) return;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    /// <summary>
    /// Grid that paints data cells without the focus rectangle and marks each selected row with a
    /// brand-coloured bar on its left edge.
    /// </summary>
    private sealed class ArticleResultGrid : DataGridView
    {
        private readonly Func<PosThemeColors> _colors;

        internal ArticleResultGrid(Func<PosThemeColors> colors)
        {
            _colors = colors;
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            // Header cells use the default painting. Data cells are painted here with every part
            // except the focus rectangle, and marked handled so the default painting is skipped.
            if (e.RowIndex < 0)
            {
                base.OnCellPainting(e);
                return;
            }

            e.Paint(e.CellBounds, e.PaintParts & ~DataGridViewPaintParts.Focus);
            e.Handled = true;
        }

        protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
        {
            base.OnRowPostPaint(e);
            // Draws a bar 4 pixels wide over the full height of the row, in the Brand color read
            // at paint time.
            if (!Rows[e.RowIndex].Selected) return;
            using var brush = new SolidBrush(_colors().Brand);
            e.Graphics.FillRectangle(brush, e.RowBounds.Left, e.RowBounds.Top, 4, e.RowBounds.Height);
        }
    }
}
