/*
 * Renders one touch card per back-office report and shows a report's rows in a full-screen form.
 * ExtraReportCard builds a bordered card whose clicks on any inner control, plus Enter or Space,
 * all raise one OpenRequested event for the host to handle. ExtraReportResultForm binds the
 * table's DefaultView to a read-only grid. A text filter rewrites that view's RowFilter, so the
 * row count and the CSV export follow whatever rows are currently visible.
 */
namespace Zenvitor.PosMini.WinForms;

/// <summary>
/// Card with a fixed height of 148 that paints its own border and turns every way of activating it
/// into OpenRequested.
/// </summary>
internal sealed class ExtraReportCard : UserControl
{
    private readonly PosThemeColors _colors;

    internal ExtraReportCard(Zenvitor.PosMini.Infrastructure.ErpExtraReport report, PosThemeColors colors)
    {
        _colors = colors;
        Height = 148;
        TabStop = true;
        Cursor = Cursors.Hand;
        // The one-pixel padding lets the card's own background and painted border show as a ring
        // around the body panel that fills the rest.
        Padding = new Padding(1);
        BackColor = colors.Border;
        // Selectable lets the card take keyboard focus, so OnKeyDown and the focused border work.
        // ResizeRedraw repaints the border whenever the width changes.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(18, 14, 16, 12),
            Margin = Padding.Empty,
            BackColor = colors.ButtonSurface
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        var icon = new PictureBox
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            SizeMode = PictureBoxSizeMode.CenterImage,
            Image = PosIconProvider.Get(report.IsCrystalReport ? "printer" : "dashboard", colors.Brand, 30)
        };
        var badge = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            Text = report.IsCrystalReport ? "CRYSTAL" : "CONSULTA",
            Font = new Font("Segoe UI Semibold", 8F),
            ForeColor = report.IsCrystalReport ? colors.Warning : colors.Positive
        };
        var name = new Label
        {
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            Text = report.Name,
            Font = new Font("Segoe UI Semibold", 12F),
            ForeColor = colors.TextPrimary,
            TextAlign = ContentAlignment.MiddleLeft
        };
        // Maps Day and Month to their own captions; every other category value falls through
        // to the generic caption.
        var category = report.Category == Zenvitor.PosMini.Infrastructure.ExtraReportCategory.Day
            ? "RELATÓRIO DO DIA"
            : report.Category == Zenvitor.PosMini.Infrastructure.ExtraReportCategory.Month
                ? "RELATÓRIO DO MÊS"
                : "OUTRO RELATÓRIO";
        var source = new Label
        {
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            Text = category + "  ·  " + (string.IsNullOrWhiteSpace(report.Module) ? report.Key : report.Module),
            Font = new Font("Segoe UI", 8.5F),
            ForeColor = colors.TextMuted,
            TextAlign = ContentAlignment.MiddleLeft
        };

        body.Controls.Add(icon, 0, 0);
        body.Controls.Add(badge, 1, 0);
        body.Controls.Add(name, 0, 1);
        body.SetColumnSpan(name, 2);
        body.Controls.Add(source, 0, 2);
        body.SetColumnSpan(source, 2);
        Controls.Add(body);
        AccessibleName = report.Name;
        AccessibleDescription = "Toque, clique ou prima Enter para abrir.";
        // Child controls swallow their own clicks, so they are hooked recursively; otherwise only
        // the one-pixel edge would open the report.
        Wire(body);
        // Reached only through the exposed padding ring. Unlike the wired children, this path does
        // not move focus first.
        Click += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        // The border shows focus, so gaining or losing it repaints the card.
        GotFocus += (_, _) => Invalidate();
        LostFocus += (_, _) => Invalidate();
    }

    internal event EventHandler? OpenRequested;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Focused cards get a 2-pixel brand pen inset by one pixel. For a card 300 wide, the
        // rectangle is drawn at (1,1) with size 297×145. Unfocused cards use a 1-pixel border pen
        // at (0,0) with size 299×147, so the line lands on the last pixel column and row.
        using var pen = new Pen(Focused ? _colors.Brand : _colors.Border, Focused ? 2 : 1);
        e.Graphics.DrawRectangle(pen, Focused ? 1 : 0, Focused ? 1 : 0, Width - (Focused ? 3 : 1), Height - (Focused ? 3 : 1));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            OpenRequested?.Invoke(this, EventArgs.Empty);
            // Marks the key as handled so no KeyPress follows for it once the open request has
            // been raised.
            e.SuppressKeyPress = true;
        }
        base.OnKeyDown(e);
    }

    private void Wire(Control root)
    {
        // Focus comes before the event, so the focused border is already showing when the host
        // reacts.
        root.Click += (_, _) =>
        {
            Focus();
            OpenRequested?.Invoke(this, EventArgs.Empty);
        };
        foreach (Control child in root.Controls)
        {
            Wire(child);
        }
    }
}

/// <summary>
/// Borderless, maximised viewer for a report table. Esc closes it and Ctrl+F jumps to the filter
/// box.
/// </summary>
internal sealed class ExtraReportResultForm : Form
{
    private readonly System.Data.DataTable _table;
    /// <summary>
    /// This is the table's own DefaultView, so RowFilter changes here affect anything else bound to
    /// that view.
    /// </summary>
    private readonly System.Data.DataView _view;
    private readonly PosThemeColors _colors;
    private readonly DataGridView _grid = new();
    private readonly TextBox _search = new();
    private readonly Label _count = new();

    internal ExtraReportResultForm(string title, System.Data.DataTable table, PosThemeColors colors)
    {
        _table = table;
        _view = table.DefaultView;
        _colors = colors;
        Text = title;
        WindowState = FormWindowState.Maximized;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = colors.Background;
        Font = new Font("Segoe UI", 10F);
        // KeyPreview lets Esc and Ctrl+F reach the form even while the grid or the search box has
        // focus.
        KeyPreview = true;

        // Build must run first because Bind assigns the data source to the grid that ConfigureGrid
        // sets up.
        Build(title);
        Bind();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
            if (e.Control && e.KeyCode == Keys.F) _search.Focus();
        };
    }

    private void Build(string title)
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Margin = Padding.Empty };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(22, 12, 18, 12), BackColor = _colors.Header };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
        var titleLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = title.ToUpperInvariant(),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = _colors.TextPrimary,
            Font = new Font("Segoe UI", 17F, FontStyle.Bold)
        };
        var export = Button("EXPORTAR CSV", "dashboard", ExportCsv);
        // Empty text makes this an icon-only close button.
        var closeButton = Button(string.Empty, "close", Close);
        header.Controls.Add(titleLabel, 0, 0);
        header.Controls.Add(export, 1, 0);
        header.Controls.Add(closeButton, 2, 0);

        var filters = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(22, 12, 22, 12), BackColor = _colors.Background };
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        _search.Dock = DockStyle.Fill;
        _search.PlaceholderText = "Filtrar resultados…";
        _search.Font = new Font("Segoe UI", 11F);
        _search.BackColor = _colors.Surface;
        _search.ForeColor = _colors.TextPrimary;
        _search.TextChanged += (_, _) => Filter();
        _count.Dock = DockStyle.Fill;
        _count.TextAlign = ContentAlignment.MiddleRight;
        _count.ForeColor = _colors.TextSecondary;
        filters.Controls.Add(_search, 0, 0);
        filters.Controls.Add(_count, 1, 0);

        ConfigureGrid();
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 0, 22, 22), BackColor = _colors.Background };
        body.Controls.Add(_grid);

        root.Controls.Add(header, 0, 0);
        root.Controls.Add(filters, 0, 1);
        root.Controls.Add(body, 0, 2);
        Controls.Add(root);
    }

    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        // Columns are generated from the view, so the grid shows every table column in table
        // order.
        _grid.AutoGenerateColumns = true;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        _grid.BackgroundColor = _colors.Surface;
        _grid.BorderStyle = BorderStyle.None;
        _grid.GridColor = _colors.Border;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersHeight = 46;
        _grid.RowTemplate.Height = 38;
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = _colors.GridHeader,
            ForeColor = _colors.TextPrimary,
            Font = new Font("Segoe UI Semibold", 9.5F),
            SelectionBackColor = _colors.GridHeader
        };
        _grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = _colors.Surface,
            ForeColor = _colors.TextPrimary,
            Font = _grid.Font,
            SelectionBackColor = _colors.SelectedRow,
            SelectionForeColor = _colors.TextPrimary
        };
        _grid.AlternatingRowsDefaultCellStyle.BackColor = _colors.GridAlternate;
    }

    private void Bind()
    {
        _grid.DataSource = _view;
        UpdateCount();
    }

    private void Filter()
    {
        // Doubles single quotes and wraps '[', '%' and '*' in brackets so they match literally in
        // a LIKE pattern. For example, O'Neil 50% becomes O''Neil 50[%].
        var query = _search.Text.Trim().Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
        // A blank search clears the filter so every row shows again.
        if (string.IsNullOrWhiteSpace(query)) _view.RowFilter = string.Empty;
        else
        {
            // Builds one clause per column, and the clauses are joined with OR. A column named A]B
            // with search 50 gives Convert([A\]B], 'System.String') LIKE '%50%', so a match in any
            // column keeps the row.
            var clauses = _table.Columns.Cast<System.Data.DataColumn>().Select(column =>
                $"Convert([{EscapeColumn(column.ColumnName)}], 'System.String') LIKE '%{query}%'");
            try { _view.RowFilter = string.Join(" OR ", clauses); }
            catch { _view.RowFilter = string.Empty; }
        }
        UpdateCount();
    }

    /// <summary>
    /// Counts only the rows passing the filter, using N0 in the current culture.
    /// </summary>
    private void UpdateCount() => _count.Text = $"{_view.Count:N0} registo(s)";

    private Button Button(string text, string icon, Action action)
    {
        var button = new Button
        {
            Dock = DockStyle.Fill,
            Text = text,
            TextImageRelation = TextImageRelation.ImageBeforeText,
            Image = PosIconProvider.Get(icon, _colors.TextSecondary, 22),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            BackColor = _colors.Surface,
            ForeColor = _colors.TextPrimary,
            Margin = new Padding(5),
            Font = new Font("Segoe UI Semibold", 9F)
        };
        button.FlatAppearance.BorderColor = _colors.Border;
        button.Click += (_, _) => action();
        return button;
    }

    private void ExportCsv()
    {
        using var dialog = new SaveFileDialog { Title = "Exportar relatório", Filter = "CSV (*.csv)|*.csv", FileName = SafeFileName(Text) + ".csv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // A true argument makes the UTF-8 encoding write a byte-order mark. The false argument
            // overwrites any existing file.
            using var writer = new System.IO.StreamWriter(dialog.FileName, false, new System.Text.UTF8Encoding(true));
            writer.WriteLine(string.Join(";", _table.Columns.Cast<System.Data.DataColumn>().Select(column => Csv(column.ColumnName))));
            // Iterates the view, so only rows passing the current filter are written, in view order.
            foreach (System.Data.DataRowView row in _view)
                writer.WriteLine(string.Join(";", _table.Columns.Cast<System.Data.DataColumn>().Select(column => Csv(Convert.ToString(row[column.ColumnName], System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty))));
        }
        // A file that can't be written (open elsewhere, a folder without rights) is reported and
        // the window stays open.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Zenvitor.PosGourmet.WinForms.PosMessageBox.Show(this, ex.Message, "Exportar CSV", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Zenvitor.PosGourmet.WinForms.PosMessageBox.Show(this, "O relatório foi exportado com sucesso.", "Exportar CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so ab"c becomes "ab""c". This keeps the
    /// semicolon separators unambiguous.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Inside brackets a filter expression escapes ']' and '\' with a backslash.
    /// </summary>
    private static string EscapeColumn(string value) => value.Replace("\\", "\\\\").Replace("]", "\\]");

    private static string SafeFileName(string value)
    {
        // Replaces each character that is invalid in file names, so a title of Vendas 01/02
        // suggests Vendas 01_02.csv.
        foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
        return value;
    }
}
