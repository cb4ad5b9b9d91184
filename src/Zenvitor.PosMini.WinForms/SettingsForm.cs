/*
 * Edits a MiniSettings instance in place through a tabbed form, and saves it through
 * IMiniSettingsStore only when GUARDAR succeeds. The constructor prepares the withdrawal document
 * list. Build then creates the tabs, and the cash drawer tab fills its own controls while it is
 * built. LoadValues copies every other setting into the controls. Save reads the controls back,
 * parsing and validating the quick amounts and the cash drawer settings, and any exception is
 * shown as a warning so the form stays open. The drawer test reads the current, unsaved control
 * values and sends the command without touching the stored settings.
 */
using System.Drawing;
using System.IO.Ports;
using System.Drawing.Printing;
using System.Globalization;
using Microsoft.Win32;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;
namespace Zenvitor.PosMini.WinForms;

internal sealed class SettingsForm : Form
{
    /// <summary>
    /// LoadValues reads from this caller-supplied object, and Save writes into it before handing it
    /// to the store, so the caller sees the changes through the same reference.
    /// </summary>
    private readonly MiniSettings _settings;
    private readonly IMiniSettingsStore _store;
    /// <summary>
    /// Optional callback for the participation tab; when it is null, the button that opens that
    /// setup is disabled.
    /// </summary>
    private readonly Action? _openParticipationSettings;
    private readonly CheckBox _customerRequired = new() { Text = "Cliente obrigatório antes do primeiro artigo", AutoSize = true };
    private readonly CheckBox _autoPartial = new() { Text = "Adicionar automaticamente quando existir um único resultado parcial", AutoSize = true };
    private readonly CheckBox _withdrawalSupervisor = new() { Text = "Sangria exige supervisor", AutoSize = true };
    private readonly CheckBox _printAuthorization = new() { Text = "Imprimir ticket compacto de autorização", AutoSize = true };
    /// <summary>
    /// Bound in the constructor to DocumentChoice items; Save stores the Id of the selected item.
    /// </summary>
    private readonly ComboBox _withdrawalDocument = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 430 };
    private readonly TextBox _withdrawalQuickAmounts = new() { Width = 430 };
    /// <summary>
    /// Allows negative IDs; LoadValues clamps the stored value into this range before assigning it.
    /// </summary>
    private readonly NumericUpDown _permissionDocument = new() { Minimum = -999999, Maximum = 999999, Width = 180 };
    private readonly ComboBox _grouping = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ListBox _searchFields = new();
    private readonly DataGridView _shortcuts = new() { AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    /// <summary>
    /// Filled once in LoadValues from MiniSettings.SupportedFeatures; Save stores the checked items
    /// as MiniFeature values.
    /// </summary>
    private readonly CheckedListBox _features = new() { CheckOnClick = true };
    private readonly CheckBox _pluEnabled = new() { Text = "Activar códigos PLU de balança/preço", AutoSize = true };
    private readonly TextBox _pluPrefixes = new() { Width = 420 };
    /// <summary>
    /// Start positions allow 0 and lengths start at 1; Position caps all of them at 99.
    /// </summary>
    private readonly NumericUpDown _pluProductStart = Position(); private readonly NumericUpDown _pluProductLength = Position(1);
    private readonly NumericUpDown _pluValueStart = Position(); private readonly NumericUpDown _pluValueLength = Position(1);
    private readonly NumericUpDown _pluDecimals = Position();
    private readonly ComboBox _pluMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly CheckBox _pluCheckDigit = new() { Text = "Validar último dígito EAN", AutoSize = true };
    private readonly CheckBox _cashDrawerEnabled = new() { Text = "Disponibilizar abertura da gaveta neste posto", AutoSize = true };
    private readonly ComboBox _cashDrawerMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 430 };
    private readonly ComboBox _cashDrawerPrinter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 430 };
    private readonly ComboBox _cashDrawerPort = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    /// <summary>
    /// Stored baud rates outside 300–115200 are clamped on load rather than rejected.
    /// </summary>
    private readonly NumericUpDown _cashDrawerBaud = new() { Minimum = 300, Maximum = 115200, Increment = 300, Value = 9600, Width = 210 };
    private readonly TextBox _cashDrawerCommand = new() { Width = 430 };
    /// <summary>
    /// With no documents passed, the list starts empty. If the configured withdrawal document is
    /// absent, it is inserted at the top so LoadValues can always select it; for an ID of 7 the
    /// extra entry reads "7 — Documento configurado  [ID 7]". The DataSource is bound before Build
    /// and LoadValues, with the form's binding context (the combo has no parent yet), so the
    /// selection made there has items to match.
    /// </summary>
    internal SettingsForm(MiniSettings settings, IMiniSettingsStore store, IEnumerable<ErpDocumentPrintSetting>? documents = null, Action? openParticipationSettings = null) { _settings = settings; _store = store; _openParticipationSettings = openParticipationSettings; Text = "Configurações — POS Farmácia"; Width = 850; Height = 690; StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Background; var choices = (documents ?? []).Select(value => new DocumentChoice(value.Id, value.Type, value.Description)).ToList(); if (choices.All(value => value.Id != settings.CashWithdrawalDocumentId)) choices.Insert(0, new DocumentChoice(settings.CashWithdrawalDocumentId, settings.CashWithdrawalDocumentId.ToString(), "Documento configurado")); _withdrawalDocument.BindingContext = BindingContext; _withdrawalDocument.DataSource = choices; _withdrawalDocument.DisplayMember = nameof(DocumentChoice.Label); Build(); LoadValues(); }
    /// <summary>
    /// The order of the tabs added here is the order the user sees; GUARDAR is the only path that
    /// calls Save.
    /// </summary>
    private void Build() { var tabs = new TabControl { Dock = DockStyle.Fill }; tabs.TabPages.Add(BuildGeneral()); tabs.TabPages.Add(BuildPlu()); tabs.TabPages.Add(BuildSearch()); tabs.TabPages.Add(BuildShortcuts()); tabs.TabPages.Add(BuildFeatures()); tabs.TabPages.Add(BuildParticipation()); tabs.TabPages.Add(BuildCashDrawer()); var save = Theme.Button("GUARDAR", Theme.Green, 44); save.Dock = DockStyle.Bottom; save.Click += (_, _) => Save(); Controls.Add(tabs); Controls.Add(save); }
    /// <summary>
    /// _grouping gets its width here, but its items and selection come from LoadValues.
    /// </summary>
    private TabPage BuildGeneral() { var page = new TabPage("Geral") { Padding = new Padding(24) }; var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true }; panel.Controls.Add(_customerRequired); panel.Controls.Add(_autoPartial); panel.Controls.Add(_withdrawalSupervisor); panel.Controls.Add(_printAuthorization); panel.Controls.Add(Theme.Label("Documento configurado para sangria (ID)", 10, FontStyle.Bold)); panel.Controls.Add(_withdrawalDocument); panel.Controls.Add(Theme.Label("Valores rápidos da sangria (até 5, separados por ;)", 10, FontStyle.Bold)); panel.Controls.Add(_withdrawalQuickAmounts); panel.Controls.Add(Theme.Label("Documento técnico das permissões de linha (ID)", 10, FontStyle.Bold)); panel.Controls.Add(_permissionDocument); panel.Controls.Add(Theme.Label("Modo de artigos repetidos", 10, FontStyle.Bold)); _grouping.Width = 430; panel.Controls.Add(_grouping); page.Controls.Add(panel); return page; }
    /// <summary>
    /// Eight rows of 12.5% share the grid's 470 pixels, and rows 0 to 6 are used. The prefixes
    /// field is spanned through its Parent because Labeled wraps it in a panel, and the grid holds
    /// that panel rather than the text box.
    /// </summary>
    private TabPage BuildPlu() { var page = new TabPage("PLU / balança") { Padding = new Padding(24) }; var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 470, ColumnCount = 2, RowCount = 8 }; grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); for (var i = 0; i < 8; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 12.5f)); grid.Controls.Add(_pluEnabled, 0, 0); grid.SetColumnSpan(_pluEnabled, 2); grid.Controls.Add(Labeled("Prefixos separados por vírgula", _pluPrefixes), 0, 1); grid.SetColumnSpan(_pluPrefixes.Parent!, 2); grid.Controls.Add(Labeled("Início do código do artigo (base 0)", _pluProductStart), 0, 2); grid.Controls.Add(Labeled("Comprimento do código do artigo", _pluProductLength), 1, 2); grid.Controls.Add(Labeled("Início do valor (base 0)", _pluValueStart), 0, 3); grid.Controls.Add(Labeled("Comprimento do valor", _pluValueLength), 1, 3); grid.Controls.Add(Labeled("Casas decimais", _pluDecimals), 0, 4); grid.Controls.Add(Labeled("Valor representa", _pluMode), 1, 4); grid.Controls.Add(_pluCheckDigit, 0, 5); grid.SetColumnSpan(_pluCheckDigit, 2); var note = Theme.Label("Peso: o valor codificado é usado como quantidade. Preço total: a quantidade é calculada pelo preço unitário actual do artigo.", 10, color: Theme.Muted); note.Dock = DockStyle.Fill; note.AutoSize = false; grid.Controls.Add(note, 0, 6); grid.SetColumnSpan(note, 2); page.Controls.Add(grid); return page; }
    /// <summary>
    /// SUBIR and DESCER move the selected search field by one place; the resulting list order is
    /// what Save stores.
    /// </summary>
    private TabPage BuildSearch() { var page = new TabPage("Pesquisa") { Padding = new Padding(24) }; _searchFields.Dock = DockStyle.Fill; _searchFields.Font = new Font("Segoe UI", 11); var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 150, FlowDirection = FlowDirection.TopDown }; var up = Theme.Button("SUBIR", Theme.NavySoft, 44); up.Width = 130; up.Click += (_, _) => MoveSearch(-1); var down = Theme.Button("DESCER", Theme.NavySoft, 44); down.Width = 130; down.Click += (_, _) => MoveSearch(1); buttons.Controls.Add(up); buttons.Controls.Add(down); page.Controls.Add(_searchFields); page.Controls.Add(buttons); return page; }
    /// <summary>
    /// The restore button changes only the in-memory settings and reloads the grid from them;
    /// nothing reaches the store until GUARDAR.
    /// </summary>
    private TabPage BuildShortcuts() { var page = new TabPage("Atalhos") { Padding = new Padding(18) }; _shortcuts.Columns.Add("Operation", "Operação"); _shortcuts.Columns.Add("Shortcut", "Atalho"); _shortcuts.Dock = DockStyle.Fill; var restore = Theme.Button("RESTAURAR PADRÕES ZENVITOR", Theme.NavySoft, 44); restore.Dock = DockStyle.Bottom; restore.Click += (_, _) => { PharmacySettingsStore.RestoreShortcuts(_settings); LoadShortcuts(); }; page.Controls.Add(_shortcuts); page.Controls.Add(restore); return page; }
    private TabPage BuildFeatures() { var page = new TabPage("Funcionalidades") { Padding = new Padding(24) }; _features.Dock = DockStyle.Fill; _features.Font = new Font("Segoe UI", 11); page.Controls.Add(_features); return page; }
    /// <summary>
    /// The setup window is opened by the callback; this tab holds no settings of its own, and Save
    /// reads nothing from it.
    /// </summary>
    private TabPage BuildParticipation() { var page = new TabPage("Comparticipações") { Padding = new Padding(24) }; var text = Theme.Label("Configure as entidades comparticipadoras, o provider/API, o código externo, o documento associado e as permissões/credenciais encriptadas deste posto.", 11, color: Theme.Muted); text.Dock = DockStyle.Top; text.Height = 100; text.AutoSize = false; var open = Theme.Button("ENTIDADES E CREDENCIAIS DO POSTO", Theme.NavySoft, 58); open.Dock = DockStyle.Top; open.Enabled = _openParticipationSettings is not null; open.Click += (_, _) => _openParticipationSettings?.Invoke(); page.Controls.Add(open); page.Controls.Add(text); return page; }
    private TabPage BuildCashDrawer()
    {
        var page = new TabPage("Gaveta") { Padding = new Padding(24) };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        panel.Controls.Add(_cashDrawerEnabled);
        panel.Controls.Add(Theme.Label("Destino do comando", 10, FontStyle.Bold));
        // The printer choice comes first, so it is also the fallback selection when the stored
        // mode matches neither item.
        _cashDrawerMode.Items.AddRange([
            new CashDrawerModeChoice(CashDrawerConnectionMode.Printer, "Impressora instalada (RAW / ESC-POS)"),
            new CashDrawerModeChoice(CashDrawerConnectionMode.Serial, "Porta série directa (COM)")]);
        _cashDrawerMode.DisplayMember = nameof(CashDrawerModeChoice.Label);
        _cashDrawerMode.Width = 430;
        // Changing the destination only toggles which inputs are editable; the printer and port
        // values are both still read on save.
        _cashDrawerMode.SelectedIndexChanged += (_, _) => UpdateCashDrawerControls();
        panel.Controls.Add(_cashDrawerMode);
        panel.Controls.Add(Theme.Label("Impressora instalada (vazio = predefinida do Windows)", 10, FontStyle.Bold));
        _cashDrawerPrinter.DisplayMember = nameof(CashDrawerPrinterChoice.Label);
        panel.Controls.Add(_cashDrawerPrinter);
        panel.Controls.Add(Theme.Label("Porta série da gaveta (USB virtual COM também pode ser usado)", 10, FontStyle.Bold));
        panel.Controls.Add(_cashDrawerPort);
        panel.Controls.Add(Theme.Label("Velocidade da porta (baud)", 10, FontStyle.Bold));
        panel.Controls.Add(_cashDrawerBaud);
        panel.Controls.Add(Theme.Label("Comando hexadecimal enviado à impressora/porta", 10, FontStyle.Bold));
        panel.Controls.Add(_cashDrawerCommand);
        panel.Controls.Add(Theme.Label("Padrão ESC/POS: 1B 70 00 19 FA. Confirme o comando e o modo de ligação suportados pelo fabricante da gaveta/impressora.", 9, color: Theme.Muted));
        var test = Theme.Button("TESTAR ABERTURA", Theme.NavySoft, 44);
        test.Width = 220; test.Height = 44;
        test.Click += (_, _) => TestCashDrawer();
        panel.Controls.Add(test);
        page.Controls.Add(panel);
        // Loaded here rather than in LoadValues because the mode items exist only after they are
        // added above.
        LoadCashDrawerControls();
        return page;
    }
    private void LoadCashDrawerControls()
    {
        // A missing drawer section falls back to a default CashDrawerSettings, whose values are
        // then shown.
        var settings = _settings.CashDrawer ?? new CashDrawerSettings();
        _cashDrawerEnabled.Checked = settings.Enabled;
        var mode = _cashDrawerMode.Items.Cast<CashDrawerModeChoice>().FirstOrDefault(value => value.Mode == settings.Mode);
        _cashDrawerMode.SelectedItem = mode ?? (CashDrawerModeChoice)_cashDrawerMode.Items[0];
        // The empty name stands for the Windows default printer. It is selected when the stored
        // name matches no installed printer, with names compared without regard to case.
        var printers = new List<CashDrawerPrinterChoice> { new(string.Empty, "Predefinida do Windows") };
        printers.AddRange(PrinterSettings.InstalledPrinters.Cast<string>().Select(value => new CashDrawerPrinterChoice(value, value)));
        // This runs while the tab is built, before it joins the form, so the combo takes the
        // form's binding context first; otherwise it is bound with no items and the stored
        // printer is not selected.
        _cashDrawerPrinter.BindingContext = BindingContext;
        _cashDrawerPrinter.DataSource = printers;
        _cashDrawerPrinter.SelectedItem = printers.FirstOrDefault(value => value.Name.Equals(settings.PrinterName, StringComparison.OrdinalIgnoreCase)) ?? printers[0];
        var ports = SerialPort.GetPortNames().ToList();
        // A stored port that is not currently present is still listed, so saving without touching
        // this tab keeps it instead of switching ports.
        if (!string.IsNullOrWhiteSpace(settings.PortName) && !ports.Contains(settings.PortName, StringComparer.OrdinalIgnoreCase)) ports.Add(settings.PortName);
        _cashDrawerPort.Items.Clear();
        // Names are de-duplicated ignoring case and then sorted before they fill the combo box.
        _cashDrawerPort.Items.AddRange(ports.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value).ToArray());
        if (!string.IsNullOrWhiteSpace(settings.PortName))
            _cashDrawerPort.SelectedItem = ports.FirstOrDefault(value => value.Equals(settings.PortName, StringComparison.OrdinalIgnoreCase));
        // With no stored port, the first available port is preselected. With no ports at all, the
        // selection stays empty and ReadCashDrawerSettings yields an empty port name.
        if (_cashDrawerPort.SelectedIndex < 0 && _cashDrawerPort.Items.Count > 0)
            _cashDrawerPort.SelectedIndex = 0;
        // A stored 0 shows as 300 and a stored 230400 as 115200; the clamped value is what gets
        // saved next.
        _cashDrawerBaud.Value = Math.Clamp(settings.BaudRate, (int)_cashDrawerBaud.Minimum, (int)_cashDrawerBaud.Maximum);
        _cashDrawerCommand.Text = settings.CommandHex;
        UpdateCashDrawerControls();
    }
    private void UpdateCashDrawerControls()
    {
        // No selection is treated as Printer mode.
        var mode = (_cashDrawerMode.SelectedItem as CashDrawerModeChoice)?.Mode ?? CashDrawerConnectionMode.Printer;
        var serial = mode == CashDrawerConnectionMode.Serial;
        _cashDrawerPrinter.Enabled = !serial;
        _cashDrawerPort.Enabled = serial;
        _cashDrawerBaud.Enabled = serial;
        // The enable checkbox stays editable in either mode.
        _cashDrawerEnabled.Enabled = true;
    }
    private CashDrawerSettings ReadCashDrawerSettings()
    {
        // The mode must be selected. The other fields are read even when disabled, so a
        // printer-mode setting still carries the port and baud shown.
        var mode = _cashDrawerMode.SelectedItem as CashDrawerModeChoice ?? throw new InvalidOperationException("Seleccione o destino da gaveta.");
        var printer = _cashDrawerPrinter.SelectedItem as CashDrawerPrinterChoice;
        var settings = new CashDrawerSettings
        {
            Enabled = _cashDrawerEnabled.Checked,
            Mode = mode.Mode,
            PrinterName = printer?.Name ?? string.Empty,
            PortName = Convert.ToString(_cashDrawerPort.SelectedItem)?.Trim() ?? string.Empty,
            BaudRate = decimal.ToInt32(_cashDrawerBaud.Value),
            CommandHex = _cashDrawerCommand.Text.Trim()
        };
        // Any exception from Validate propagates to TestCashDrawer or Save, which show its
        // message.
        settings.Validate();
        return settings;
    }
    private void TestCashDrawer()
    {
        try
        {
            // Settings are read and validated before the confirmation, so invalid input is
            // reported without asking and nothing is sent.
            var settings = ReadCashDrawerSettings();
            if (MessageBox.Show(this, "O teste envia o comando agora e pode abrir a gaveta. Continuar?", "Testar gaveta", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Uses only the values just read from the controls; a test leaves _settings and the
            // store unchanged.
            CashDrawerController.Open(settings);
            PosMessageBox.Show(this, "Comando enviado. Confirme fisicamente se a gaveta abriu.", "Teste da gaveta", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { PosMessageBox.Show(this, ex.Message, "Teste da gaveta", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    private sealed record DocumentChoice(int Id, string Type, string Description)
    {
        /// <summary>
        /// Type "SG", Description "Sangria" and Id 12 give "SG — Sangria  [ID 12]", the text shown
        /// in the withdrawal combo box.
        /// </summary>
        public string Label => $"{Type} — {Description}  [ID {Id}]";
    }
    /// <summary>
    /// Pairs a connection mode with its caption; the combo box displays Label, and
    /// LoadCashDrawerControls matches on Mode.
    /// </summary>
    private sealed record CashDrawerModeChoice(CashDrawerConnectionMode Mode, string Label);
    private sealed record CashDrawerPrinterChoice(string Name, string Label);

    /// <summary>
    /// Stored PLU positions must lie within the control ranges (0–99, lengths 1–99), because
    /// assigning an out-of-range Value to a NumericUpDown throws. Quick amounts use "0.##" in the
    /// current culture, so 20 and 12.5 appear as "20; 12.5" with the culture's decimal separator.
    /// The enum combo boxes are bound to all enum values before the stored value is selected, and
    /// each feature is checked when ActiveFeatures contains it.
    /// </summary>
    private void LoadValues() { _customerRequired.Checked = _settings.CustomerRequired; _autoPartial.Checked = _settings.AutoAddSinglePartialResult; _withdrawalSupervisor.Checked = _settings.CashWithdrawalRequiresSupervisor; _printAuthorization.Checked = _settings.PrintAuthorizationTicket; _withdrawalDocument.SelectedItem = _withdrawalDocument.Items.Cast<DocumentChoice>().FirstOrDefault(value => value.Id == _settings.CashWithdrawalDocumentId); _withdrawalQuickAmounts.Text = string.Join("; ", _settings.CashWithdrawalQuickAmounts.Select(value => value.ToString("0.##", CultureInfo.CurrentCulture))); _permissionDocument.Value = Math.Clamp(_settings.LinePermissionDocumentId, (int)_permissionDocument.Minimum, (int)_permissionDocument.Maximum); _pluEnabled.Checked = _settings.Plu.Enabled; _pluPrefixes.Text = _settings.Plu.Prefixes; _pluProductStart.Value = _settings.Plu.ProductCodeStart; _pluProductLength.Value = _settings.Plu.ProductCodeLength; _pluValueStart.Value = _settings.Plu.ValueStart; _pluValueLength.Value = _settings.Plu.ValueLength; _pluDecimals.Value = _settings.Plu.DecimalPlaces; _pluMode.DataSource = Enum.GetValues<PluValueMode>(); _pluMode.SelectedItem = _settings.Plu.ValueMode; _pluCheckDigit.Checked = _settings.Plu.LastDigitIsCheckDigit; _grouping.DataSource = Enum.GetValues<RepeatedProductMode>(); _grouping.SelectedItem = _settings.RepeatedProductMode; _searchFields.DataSource = _settings.SearchFields.ToList(); LoadShortcuts(); foreach (var feature in MiniSettings.SupportedFeatures()) _features.Items.Add(feature, _settings.ActiveFeatures.Contains(feature)); }
    /// <summary>
    /// Rows are rebuilt from scratch and sorted by operation key, so calling this after a restore
    /// replaces every edited row.
    /// </summary>
    private void LoadShortcuts() { _shortcuts.Rows.Clear(); foreach (var value in _settings.Shortcuts.OrderBy(value => value.Key)) _shortcuts.Rows.Add(value.Key, value.Value); }
    /// <summary>
    /// For the item at index 2 and direction -1, items 1 and 2 swap and index 1 becomes selected,
    /// so repeated clicks keep moving the same item. With no selection, or at either end, nothing
    /// changes. The list is rebound to a new copy rather than edited in place.
    /// </summary>
    private void MoveSearch(int direction) { var index = _searchFields.SelectedIndex; var next = index + direction; if (index < 0 || next < 0 || next >= _searchFields.Items.Count) return; var items = _searchFields.Items.Cast<ProductSearchField>().ToList(); (items[index], items[next]) = (items[next], items[index]); _searchFields.DataSource = items; _searchFields.SelectedIndex = next; }
    /// <summary>
    /// The withdrawal document must be selected, and the quick amounts and cash drawer settings
    /// must parse and validate. Shortcuts are keyed case-insensitively, so two operations differing
    /// only in case make ToDictionary throw, and empty cells become empty strings. These values are
    /// read before any setting is changed, so a refusal leaves the caller's settings as they were.
    /// Any exception is shown and the form stays open. DialogResult is set to OK only after the
    /// store saves, which closes a modal dialog.
    /// </summary>
    private void Save() { try { var withdrawalDocumentId = (_withdrawalDocument.SelectedItem as DocumentChoice ?? throw new InvalidOperationException("Seleccione o documento da sangria.")).Id; var quickAmounts = ParseQuickAmounts(_withdrawalQuickAmounts.Text); var cashDrawer = ReadCashDrawerSettings(); var shortcuts = _shortcuts.Rows.Cast<DataGridViewRow>().ToDictionary(row => Convert.ToString(row.Cells[0].Value)?.Trim() ?? string.Empty, row => Convert.ToString(row.Cells[1].Value)?.Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase); _settings.CustomerRequired = _customerRequired.Checked; _settings.AutoAddSinglePartialResult = _autoPartial.Checked; _settings.CashWithdrawalRequiresSupervisor = _withdrawalSupervisor.Checked; _settings.PrintAuthorizationTicket = _printAuthorization.Checked; _settings.CashWithdrawalDocumentId = withdrawalDocumentId; _settings.CashWithdrawalQuickAmounts = quickAmounts; _settings.LinePermissionDocumentId = decimal.ToInt32(_permissionDocument.Value); _settings.Plu.Enabled = _pluEnabled.Checked; _settings.Plu.Prefixes = _pluPrefixes.Text.Trim(); _settings.Plu.ProductCodeStart = decimal.ToInt32(_pluProductStart.Value); _settings.Plu.ProductCodeLength = decimal.ToInt32(_pluProductLength.Value); _settings.Plu.ValueStart = decimal.ToInt32(_pluValueStart.Value); _settings.Plu.ValueLength = decimal.ToInt32(_pluValueLength.Value); _settings.Plu.DecimalPlaces = decimal.ToInt32(_pluDecimals.Value); _settings.Plu.ValueMode = (PluValueMode)_pluMode.SelectedItem!; _settings.Plu.LastDigitIsCheckDigit = _pluCheckDigit.Checked; _settings.CashDrawer = cashDrawer; _settings.RepeatedProductMode = (RepeatedProductMode)_grouping.SelectedItem!; _settings.SearchFields = _searchFields.Items.Cast<ProductSearchField>().ToList(); _settings.Shortcuts = shortcuts; _settings.ActiveFeatures = _features.CheckedItems.Cast<MiniFeature>().ToHashSet(); _store.Save(_settings); DialogResult = DialogResult.OK; } catch (Exception ex) { PosMessageBox.Show(this, ex.Message, "Opções do POS Farmácia", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
    /// <summary>
    /// Builds the position and length inputs used on the PLU tab; the minimum is 0 for starts and 1
    /// for lengths.
    /// </summary>
    private static NumericUpDown Position(int minimum = 0) => new() { Minimum = minimum, Maximum = 99, Width = 180 };
    private static List<decimal> ParseQuickAmounts(string text)
    {
        var values = new List<decimal>();
        // Each piece is trimmed and empty pieces are dropped, so "20; ;50" yields "20" and "50".
        foreach (var raw in text.Split(';').Select(part => part.Trim()).Where(part => part.Length > 0))
        {
            // The current culture is tried first and the invariant culture only if that fails, so
            // text either culture accepts parses, and the current culture's reading wins when both
            // accept it.
            if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out var value)
                && !decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException($"O valor rápido '{raw}' não é válido.");
            // Zero and negative amounts are rejected.
            if (value <= 0) throw new InvalidOperationException("Os valores rápidos da sangria devem ser superiores a zero.");
            // Repeated values are kept once, in first-seen order.
            if (!values.Contains(value)) values.Add(value);
        }
        // The count is checked after duplicates are removed, so "10;10;10;10;10;10" passes as a
        // single 10, while six distinct values or an empty field fail.
        if (values.Count is 0 or > 5) throw new InvalidOperationException("Configure entre 1 e 5 valores rápidos para a sangria.");
        return values;
    }
    /// <summary>
    /// Wraps a control under a 24-pixel caption in a two-row panel that fills its cell. The
    /// control's Parent becomes this panel, which BuildPlu relies on when spanning the prefixes
    /// field.
    /// </summary>
    private static Control Labeled(string title, Control control) { var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(5) }; panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); var label = Theme.Label(title, 9, FontStyle.Bold, Theme.Muted); label.Dock = DockStyle.Fill; label.AutoSize = false; control.Dock = DockStyle.Fill; panel.Controls.Add(label, 0, 0); panel.Controls.Add(control, 0, 1); return panel; }
}
