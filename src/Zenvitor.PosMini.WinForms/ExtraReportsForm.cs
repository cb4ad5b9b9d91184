/*
 * Lists the extra reports the current user may open as a grid of cards, and runs the one the user
 * picks for the chosen date range. The catalogue is held whole in memory, and every change to the
 * search text, the category or the catalogue rebuilds the cards through ApplyFilter. When a reader
 * is supplied, the catalogue is loaded on Load and on F5. Without a reader the form works from a
 * fixed catalogue: loading only refilters it, and opening a report only shows a preview message.
 * Opening a report either shows its query result in a modal table or prints its report file.
 */
using System.Data;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;

namespace Zenvitor.PosMini.WinForms;

internal sealed class ExtraReportsForm : Form
{
    private readonly TextBox _search = new();
    private readonly DateTimePicker _from = new();
    private readonly DateTimePicker _to = new();
    private readonly FlowLayoutPanel _cards = new();
    private readonly AccessErpExtraReportReader _reader;
    private readonly ZenvitorErpConfiguration _configuration;
    private readonly ErpUserSession _user;
    private readonly ErpPosPermissionMap _permissions;
    private readonly AccessErpPosSettingsManager _settings;
    private readonly PosThemeColors _colors;
    private readonly Label _summary = new();
    private readonly Label _emptyState = new();
    private readonly Dictionary<int, Button> _categoryButtons = [];
    /// <summary>
    /// Full catalogue as read, before any filtering; ApplyFilter never changes it, so a new search
    /// or category always starts again from every report.
    /// </summary>
    private IReadOnlyList<ErpExtraReport> _catalog;
    /// <summary>
    /// Null stands for "all categories" and is the starting selection.
    /// </summary>
    private ExtraReportCategory? _category;

    internal ExtraReportsForm(AccessErpExtraReportReader reader, ZenvitorErpConfiguration configuration,
        ErpUserSession user, ErpPosPermissionMap permissions, AccessErpPosSettingsManager settings, bool darkMode)
        : this(reader, configuration, user, permissions, settings, darkMode, [])
    {
        // The catalogue starts empty and is read once the form loads, so the wait overlay and any
        // error message have a visible owner.
        Load += (_, _) => ReloadCatalog();
    }

    internal ExtraReportsForm(IReadOnlyList<ErpExtraReport> catalog, bool darkMode)
        : this(null, null, new ErpUserSession(0, "DEMO", "Joana Ferreira", 3, 0, "Supervisora", 1, 0, ""),
            ErpPosPermissionMap.FromKeys(0, 0, 3, catalog.Select(x => x.Key), "NC", "RC", "NC"), null,
            darkMode, catalog)
    {
        // There is no reader here, so only the supplied catalogue is filtered and shown.
        Load += (_, _) => ApplyFilter();
    }

    private ExtraReportsForm(AccessErpExtraReportReader? reader, ZenvitorErpConfiguration? configuration,
        ErpUserSession user, ErpPosPermissionMap permissions, AccessErpPosSettingsManager? settings,
        bool darkMode, IReadOnlyList<ErpExtraReport> catalog)
    {
        _reader = reader!;
        _configuration = configuration!;
        _user = user;
        _permissions = permissions;
        _settings = settings!;
        _catalog = catalog;
        // Every colour used in the layout below comes from _colors, so it must be set before
        // BuildLayout runs.
        _colors = PosTheme.For(darkMode ? PosThemeMode.Dark : PosThemeMode.Light);
        Text = "Relatórios extras";
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1024, 680);
        // With no border there is no title bar, so the header close button and Escape are the only
        // ways to close the form.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        // KeyPreview lets these shortcuts work whichever control has focus; SuppressKeyPress stops
        // that control from also acting on Ctrl+F or F5.
        KeyPreview = true;
        Font = new Font("Segoe UI", 10F);
        BackColor = _colors.Background;
        AutoScaleMode = AutoScaleMode.Dpi;
        BuildLayout();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
                Close();
            else if (e.Control && e.KeyCode == Keys.F)
            {
                _search.Focus();
                _search.SelectAll();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.F5)
            {
                ReloadCatalog();
                e.SuppressKeyPress = true;
            }
        };
        // Card widths depend on the panel width, so they are worked out again on every resize.
        Resize += (_, _) => SizeCards();
    }

    private void BuildLayout()
    {
        TableLayoutPanel root = new()
        {
            Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Margin = Padding.Empty
        };
        // The header is 96 pixels, the toolbar 104, and the card area takes what is left.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(BuildHeader(), 0, 0);
        root.Controls.Add(BuildToolbar(), 0, 1);
        root.Controls.Add(BuildContent(), 0, 2);
        Controls.Add(root);
    }

    private Control BuildHeader()
    {
        TableLayoutPanel header = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty, Padding = new Padding(22, 12, 18, 12),
            BackColor = _colors.Header
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
        PictureBox icon = new()
        {
            Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage,
            Image = PosIconProvider.Get("dashboard", _colors.Brand, 42), Margin = Padding.Empty
        };
        TableLayoutPanel title = new()
        {
            Dock = DockStyle.Fill, RowCount = 2, Margin = Padding.Empty
        };
        title.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        title.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        Label titleLabel = Label("RELATÓRIOS EXTRAS", 18, FontStyle.Bold, _colors.TextPrimary);
        titleLabel.TextAlign = ContentAlignment.BottomLeft;
        _summary.Dock = DockStyle.Fill;
        _summary.TextAlign = ContentAlignment.TopLeft;
        _summary.ForeColor = _colors.TextSecondary;
        _summary.Font = new Font("Segoe UI", 9.5F);
        _summary.Text = "Catálogo dinâmico do Zenvitor ERP";
        title.Controls.Add(titleLabel, 0, 0);
        title.Controls.Add(_summary, 0, 1);
        Button close = IconButton("close", "Fechar", Close);
        header.Controls.Add(icon, 0, 0);
        header.Controls.Add(title, 1, 0);
        header.Controls.Add(close, 2, 0);
        return header;
    }

    private Control BuildToolbar()
    {
        TableLayoutPanel bar = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 6, Margin = Padding.Empty, Padding = new Padding(22, 14, 22, 14),
            BackColor = _colors.Background
        };
        // The search box takes all spare width; the two 16-pixel columns are gaps before each
        // 164-pixel date picker, and the last column holds the refresh button.
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 164));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 164));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));

        _search.Dock = DockStyle.Fill;
        _search.Margin = Padding.Empty;
        _search.Font = new Font("Segoe UI", 12F);
        _search.PlaceholderText = "Pesquisar por nome, módulo ou chave…";
        _search.BackColor = _colors.Surface;
        _search.ForeColor = _colors.TextPrimary;
        _search.BorderStyle = BorderStyle.FixedSingle;
        _search.AccessibleName = "Pesquisar relatórios extras";
        _search.TextChanged += (_, _) => ApplyFilter();
        // AddDays(1 - Day) moves back to the first of the month, so on the 17th it adds -16 days.
        // The default range is therefore month start to today.
        ConfigureDate(_from, DateTime.Today.AddDays(1 - DateTime.Today.Day));
        ConfigureDate(_to, DateTime.Today);
        // Both pickers share one check, so the picker the user just changed wins and the other one
        // is adjusted.
        _from.ValueChanged += (_, _) => ValidatePeriod(_from);
        _to.ValueChanged += (_, _) => ValidatePeriod(_to);
        bar.Controls.Add(_search, 0, 0);
        bar.Controls.Add(_from, 2, 0);
        bar.Controls.Add(_to, 4, 0);
        bar.Controls.Add(IconButton("recover", "Actualizar catálogo (F5)", ReloadCatalog), 5, 0);
        return bar;
    }

    private Control BuildContent()
    {
        TableLayoutPanel content = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty,
            Padding = new Padding(22, 0, 22, 22), BackColor = _colors.Background
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 238));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.Controls.Add(BuildCategories(), 0, 0);
        Panel gridHost = new()
        {
            Dock = DockStyle.Fill, Margin = new Padding(14, 0, 0, 0), BackColor = _colors.Surface
        };
        _cards.Dock = DockStyle.Fill;
        _cards.AutoScroll = true;
        _cards.WrapContents = true;
        _cards.FlowDirection = FlowDirection.LeftToRight;
        _cards.Padding = new Padding(16);
        _cards.Margin = Padding.Empty;
        _cards.BackColor = _colors.Surface;
        _emptyState.Dock = DockStyle.Fill;
        _emptyState.TextAlign = ContentAlignment.MiddleCenter;
        _emptyState.Font = new Font("Segoe UI Semibold", 13F);
        _emptyState.ForeColor = _colors.TextMuted;
        _emptyState.Text = "Nenhum relatório corresponde à pesquisa.";
        _emptyState.Visible = false;
        // Both controls fill the same host, and ApplyFilter keeps exactly one of them visible.
        gridHost.Controls.Add(_emptyState);
        gridHost.Controls.Add(_cards);
        content.Controls.Add(gridHost, 1, 0);
        return content;
    }

    private Control BuildCategories()
    {
        TableLayoutPanel side = new()
        {
            Dock = DockStyle.Fill, RowCount = 6, Margin = Padding.Empty, Padding = new Padding(12),
            BackColor = _colors.BackgroundAlt
        };
        // There is a 48-pixel title row, four 58-pixel rows for the buttons in rows 1 to 4, and a
        // last row that takes the remaining space.
        side.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        for (int i = 0; i < 4; i++)
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        side.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Label title = Label("CATEGORIAS", 9, FontStyle.Bold, _colors.TextMuted);
        title.TextAlign = ContentAlignment.BottomLeft;
        side.Controls.Add(title, 0, 0);
        AddCategory(side, null, "Todos os relatórios", "dashboard", 1);
        AddCategory(side, ExtraReportCategory.Day, "Relatórios do dia", "clock", 2);
        AddCategory(side, ExtraReportCategory.Month, "Relatórios do mês", "calendar", 3);
        AddCategory(side, ExtraReportCategory.Other, "Outros relatórios", "printer", 4);
        // This paints the initial selection, which is "all" because _category starts as null.
        UpdateCategoryButtons();
        return side;
    }

    private void AddCategory(TableLayoutPanel side, ExtraReportCategory? category, string text, string icon, int row)
    {
        Button button = new()
        {
            Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, Text = text, TextAlign = ContentAlignment.MiddleLeft,
            ImageAlign = ContentAlignment.MiddleLeft, TextImageRelation = TextImageRelation.ImageBeforeText,
            Margin = new Padding(0, 0, 0, 6), Padding = new Padding(10, 0, 4, 0),
            Font = new Font("Segoe UI Semibold", 10F), Cursor = Cursors.Hand,
            Image = PosIconProvider.Get(icon, _colors.TextSecondary, 22)
        };
        button.FlatAppearance.BorderSize = 1;
        // Each handler captures its own category, with null for the "all" button, so a click sets
        // the selection, repaints the buttons and refilters.
        button.Click += (_, _) =>
        {
            _category = category;
            UpdateCategoryButtons();
            ApplyFilter();
        };
        // Nullable enums cannot be dictionary keys directly, so CategoryKey turns null into -1.
        _categoryButtons[CategoryKey(category)] = button;
        side.Controls.Add(button, 0, row);
    }

    private void ReloadCatalog()
    {
        // In demo mode there is nothing to read, so F5 and the refresh button only refilter.
        if (_reader is null)
        {
            ApplyFilter();
            return;
        }
        try
        {
            using (PosWaitOverlay.Show(this, "A carregar o catálogo de relatórios…"))
            {
                // _catalog is replaced only when the read succeeds. If it throws, the cards from
                // the previous catalogue stay on screen and the error is shown as a warning.
                _catalog = _reader.ReadCatalog();
                ApplyFilter();
            }
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, ex.Message, "Relatórios extras", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private void ApplyFilter()
    {
        // A call that arrives after the form is disposed returns here, before it touches any
        // control.
        if (IsDisposed)
            return;
        // A query that is empty or only spaces matches every report, so all permitted reports in
        // the category are shown.
        string query = _search.Text.Trim();
        // The permitted list is kept separately so the summary can show how many reports exist for
        // this user apart from how many match the search.
        List<ErpExtraReport> permitted = _catalog.Where(CanOpen).ToList();
        // Reports are sorted by category first, then by their Order value, then by name, ignoring
        // case under the current culture.
        List<ErpExtraReport> filtered = permitted
            .Where(item => _category is null || item.Category == _category)
            .Where(item => string.IsNullOrWhiteSpace(query) || SearchText(item)
                .Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(item => item.Category).ThenBy(item => item.Order)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // Layout is suspended while every card is removed and added again, so the panel lays out
        // once rather than once per card. Removed cards are disposed, so their handles don't pile
        // up with each search.
        _cards.SuspendLayout();
        foreach (Control removed in _cards.Controls.Cast<Control>().ToList()) removed.Dispose();
        _cards.Controls.Clear();
        foreach (ErpExtraReport report in filtered)
        {
            ExtraReportCard card = new(report, _colors)
            {
                Margin = new Padding(0, 0, 12, 12)
            };
            card.OpenRequested += (_, _) => OpenReport(report);
            _cards.Controls.Add(card);
        }
        _cards.ResumeLayout(true);
        _cards.Visible = filtered.Count > 0;
        _emptyState.Visible = filtered.Count == 0;
        _summary.Text = $"{permitted.Count:N0} disponíveis  ·  {filtered.Count:N0} visíveis  ·  Perfil {_user.DisplayRole}";
        UpdateCategoryButtons();
        // Sizing is posted to run after the current message, once the resumed layout has given
        // _cards its final client width.
        BeginInvoke(new Action(SizeCards));
    }

    /// <summary>
    /// A user whose Level is 3 or more sees every report. Anyone else sees only the keys that the
    /// permission map allows.
    /// </summary>
    private bool CanOpen(ErpExtraReport report) =>
        _user.Level >= 3 || _permissions.AllowsNavigation(report.Key);

    private void OpenReport(ErpExtraReport report)
    {
        // In demo mode a report is never run; only its name is shown.
        if (_reader is null)
        {
            PosMessageBox.Show(this, "Pré-visualização: " + report.Name, "Relatórios extras", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        try
        {
            // The current date range and the user's context are taken at the moment the card is
            // clicked.
            ExtraReportParameters parameters = Parameters();
            if (!report.IsCrystalReport)
            {
                DataTable table;
                // The using covers only the query, so the wait overlay closes before the result
                // dialog opens.
                using (PosWaitOverlay.Show(this, "A preparar «" + report.Name + "»…"))
                    table = _reader.ExecuteQuery(report, parameters);
                using ExtraReportResultForm result = new(report.Name, table, _colors);
                ModalMask.ShowDialog(result, this);
                return;
            }
            // Only printing needs the settings manager, so a missing one fails only on this
            // branch, and the catch below reports it.
            if (_settings is null)
                throw new InvalidOperationException("A configuração de impressão não está disponível.");
            PosPrintSettings print = _settings.Read().Printing;
            // The report's FilterOrSql has the chosen parameters substituted into it, and the
            // result is passed to the printer as its filter.
            string filter = AccessErpExtraReportReader.SubstituteCrystalParameters(report.FilterOrSql, parameters);
            CrystalReportPrinter.Print(report.ReportFile, print.ReportsDirectory, filter);
            PosMessageBox.Show(this, "«" + report.Name + "» foi enviado para a impressora predefinida.",
                "Relatórios extras", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any failure from the query, the settings or the printer is shown with the report
            // name as the caption, and the form stays open.
            PosMessageBox.Show(this, ex.Message, report.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Times are dropped from both pickers, and the company id falls back to 0 when no
    /// configuration is given, which is always the case in demo mode.
    /// </summary>
    private ExtraReportParameters Parameters() => new(_from.Value.Date, _to.Value.Date,
        _configuration?.CompanyId ?? 0, _user.Id, _user.SubUnitId, _user.CashRegisterTypeId);

    /// <summary>
    /// This keeps "to" on or after "from". If "from" is set to the 15th while "to" is the 10th,
    /// "to" becomes the 15th. That change raises ValueChanged again, but the dates are now equal,
    /// so it returns at once.
    /// </summary>
    private void ValidatePeriod(DateTimePicker changed)
    {
        if (_to.Value.Date >= _from.Value.Date)
            return;
        if (changed == _from)
            _to.Value = _from.Value.Date;
        else
            _from.Value = _to.Value.Date;
    }

    private void SizeCards()
    {
        // Before the panel has a size the width would be zero or less, so nothing is resized.
        if (_cards.ClientSize.Width <= 0)
            return;
        // Room for the vertical scroll bar is always kept, so cards do not reflow when it appears.
        // With a width of 1200, 32 of padding and a 17-pixel bar, available is 1151: that gives
        // three columns of (1151 - 24) / 3 = 375 pixels.
        int available = _cards.ClientSize.Width - _cards.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
        // Two columns start at 680 available pixels and three at 1120. The 12 pixels per gap match
        // each card's right margin.
        int columns = available >= 1120 ? 3 : available >= 680 ? 2 : 1;
        // No card is made narrower than 300 pixels, even if it then no longer fits beside the
        // others.
        int width = Math.Max(300, (available - (columns - 1) * 12) / columns);
        foreach (Control control in _cards.Controls)
            control.Width = width;
    }

    private void UpdateCategoryButtons()
    {
        foreach ((int key, Button button) in _categoryButtons)
        {
            // A button is highlighted when its key matches the current selection's key, with -1
            // for "all", so exactly one button is highlighted.
            bool selected = key == CategoryKey(_category);
            button.BackColor = selected ? _colors.SelectedRow : _colors.BackgroundAlt;
            button.ForeColor = selected ? _colors.BrandText : _colors.TextPrimary;
            button.FlatAppearance.BorderColor = selected ? _colors.Brand : _colors.Border;
        }
    }

    private Button IconButton(string icon, string accessibleName, Action action)
    {
        Button button = new()
        {
            Dock = DockStyle.Fill, Margin = new Padding(5), FlatStyle = FlatStyle.Flat,
            BackColor = _colors.Surface, ForeColor = _colors.TextPrimary,
            Cursor = Cursors.Hand, Image = PosIconProvider.Get(icon, _colors.TextSecondary, 24),
            AccessibleName = accessibleName, FlatAppearance = { BorderColor = _colors.Border }
        };
        // The action runs on each click; the header passes Close and the toolbar passes
        // ReloadCatalog.
        button.Click += (_, _) => action();
        return button;
    }

    private void ConfigureDate(DateTimePicker picker, DateTime value)
    {
        picker.Dock = DockStyle.Fill;
        picker.Margin = Padding.Empty;
        picker.Format = DateTimePickerFormat.Custom;
        picker.CustomFormat = "dd MMM yyyy";
        // The date is set before the colours and font, so the pickers open on the default range.
        picker.Value = value;
        picker.CalendarForeColor = _colors.TextPrimary;
        picker.CalendarMonthBackground = _colors.Surface;
        picker.Font = new Font("Segoe UI Semibold", 10F);
    }

    /// <summary>
    /// Name, module, key and report file are joined with spaces, so one search box matches any of
    /// them, and a search for part of a file name also works.
    /// </summary>
    private static string SearchText(ErpExtraReport item) =>
        $"{item.Name} {item.Module} {item.Key} {item.ReportFile}";

    private static int CategoryKey(ExtraReportCategory? category) => category is null ? -1 : (int)category;

    /// <summary>
    /// AutoEllipsis cuts text that is too long with an ellipsis instead of wrapping it inside the
    /// fixed-height rows.
    /// </summary>
    private static Label Label(string text, float size, FontStyle style, Color color) => new()
        { Text = text, Dock = DockStyle.Fill, AutoEllipsis = true, Font = new Font("Segoe UI", size, style), ForeColor = color };
}
