/*
 * Runs the pharmacy sales screen: it builds the layout, the action buttons and the main menu, and
 * opens the prescription, reimbursement-history, product, dashboard, shift and settings dialogs.
 * Every button and menu click goes through Execute. Dialogs that can change data are followed by
 * RefreshAll, and some are also followed by a catalog reload or a context reload. Prescription
 * data and dispensed lots are read and written per account through _pharmacyData encounters, and
 * PharmacySaleIssued stamps the fiscal document onto the encounter once it is issued. BuildLayout
 * must run before BuildActions, because BuildActions fills hosts owned by _pharmacyScreen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.WinForms;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds one editor per active sale line and shows them with the prescription fields. Nothing
    /// is written until the save action runs, and RefreshAll runs whether or not the dialog was
    /// saved.
    /// </summary>
    private void ShowPharmacyPrescription()
    {
        var account = _sale.CurrentAccount ?? throw new InvalidOperationException("Inicie um atendimento antes de registar a receita.");
        var encounter = _pharmacyData.Encounter(account.Id);
        using var form = new PharmacyEditorForm("Receita e dispensa", "Registe a referência e os dados da receita apresentada.\nOs dados clínicos devem ser transcritos da prescrição, sem inferir diagnósticos.");
        var prescriptionReference = form.TextField("Referência da receita", encounter.PrescriptionReference);
        var doctor = form.TextField("Cédula / código do prescritor", encounter.Prescriber);
        var diagnosis = form.TextField("Diagnóstico ICD-10 indicado na receita", encounter.DiagnosisCode);
        // The checkbox on each date picker records whether a date is present. A missing stored
        // date shows today's date unchecked, and on save an unchecked picker becomes null.
        var diagnosisDate = form.Field("Data do diagnóstico indicada na receita", new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Value = encounter.DiagnosisDate ?? DateTime.Today, Checked = encounter.DiagnosisDate.HasValue });
        var symptomsDate = form.Field("Ou data do início dos sintomas indicada", new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Value = encounter.SymptomsDate ?? DateTime.Today, Checked = encounter.SymptomsDate.HasValue });
        var member = form.TextField("Número de beneficiário", encounter.MemberCode);
        var lineEditors = new List<(Guid LineId, TextBox Lot, DateTimePicker Expiry)>();
        var trackedProducts = _pharmacyCatalog.ProductsWithTrackedLots();
        // Removed lines get no editor. Because DispensingLines is rebuilt only from these editors
        // on save, stored entries for lines that have since been removed are dropped.
        foreach (var line in account.Lines.Where(l => !l.IsRemoved))
        {
            var existing = encounter.DispensingLines.FirstOrDefault(d => d.LineId == line.Id);
            // Products with tracked lots start with an empty lot so staff must type one. Other
            // products are prefilled with the default lot text.
            var fallbackLot = trackedProducts.Contains(line.ProductId) ? string.Empty : PharmacyDispensingLine.DefaultLot;
            var lot = form.TextField(line.Description + " · lote dispensado", existing?.Lot ?? fallbackLot);
            var expiry = form.Field("Validade do lote (opcional)", new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", ShowCheckBox = true, Checked = existing?.Expiry.HasValue == true, Value = existing?.Expiry ?? DateTime.Today });
            lineEditors.Add((line.Id, lot, expiry));
        }
        form.ActionButton("Guardar receita", () =>
        {
            // This check runs when Save is pressed, not when the dialog opens, so a pending
            // reconciliation blocks saving but the data can still be viewed.
            if (encounter.RequiresReconciliation)
                throw new InvalidOperationException("Reconcilie primeiro o pedido ADV pendente em F10.");
            // A product with tracked lots needs its dispensed lot typed, so a blank one is refused
            // before anything is changed.
            if (account.Lines.FirstOrDefault(l => trackedProducts.Contains(l.ProductId) && lineEditors.Any(e => e.LineId == l.Id && string.IsNullOrWhiteSpace(e.Lot.Text))) is { } untyped)
                throw new InvalidOperationException($"Indique o lote dispensado de {untyped.Description}.");
            encounter.PrescriptionReference = prescriptionReference.Text.Trim();
            encounter.Prescriber = doctor.Text.Trim();
            encounter.DiagnosisCode = diagnosis.Text.Trim();
            encounter.MemberCode = member.Text.Trim();
            encounter.DiagnosisDate = diagnosisDate.Checked ? diagnosisDate.Value.Date : null;
            encounter.SymptomsDate = symptomsDate.Checked ? symptomsDate.Value.Date : null;
            // A lot left blank is stored as the default lot text; only lines without tracked lots
            // get here blank. An unchecked expiry is stored as null.
            encounter.DispensingLines = lineEditors.Select(l => new PharmacyDispensingLine { LineId = l.LineId, Lot = string.IsNullOrWhiteSpace(l.Lot.Text) ? PharmacyDispensingLine.DefaultLot : l.Lot.Text.Trim(), Expiry = l.Expiry.Checked ? l.Expiry.Value.Date : null }).ToList();
            _pharmacyData.SaveEncounter(encounter); form.DialogResult = DialogResult.OK;
        }, true);
        form.ShowDialog(this);
        RefreshAll();
    }

    private void ShowPharmacyDetails()
    {
        var account = _sale.CurrentAccount ?? throw new InvalidOperationException("Não existe atendimento activo.");
        ShowEncounterDetails(_pharmacyData.Encounter(account.Id), account);
        RefreshAll();
    }

    private void ShowPharmacyProduct()
    {
        if (!_permissions.AllowsArticle("view") && !_user.CanManageCatalog)
            throw new InvalidOperationException("O perfil não permite consultar artigos.");
        // Preselects the product only when exactly one row is selected and that row carries an
        // order line. Otherwise it passes 0.
        var productId = _grid.SelectedRows.Count == 1 && _grid.SelectedRows[0].Tag is OrderLine line ? line.ProductId : 0;
        using var form = new PharmacyProductManagementForm(_configuration, _productManager, _user, _permissions, productId, _pharmacyData);
        form.ShowDialog(this);
        // The sale service's product list and the pharmacy profiles are reloaded only when the
        // product form reports a change.
        if (form.Changed)
        {
            _sale.BaseService.ReplaceProducts(_catalogReader.Read().Products);
            _pharmacyProfiles = _pharmacyCatalog.Profiles().ToDictionary(p => p.ProductId);
        }
        RefreshAll();
    }

    private void ShowPharmacyDossiers()
    {
        using var screen = new Form { Text = "Dossiers ADV", ClientSize = new System.Drawing.Size(1000, 630), StartPosition = FormStartPosition.CenterParent };
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
        foreach (var column in new[] { "Data", "Entidade", "Estado", "Código ADV", "Comparticipação", "Documento" }) grid.Columns.Add(column, column);
        // Lists every stored encounter. A missing allocation shows as 0,00 Kz, and a missing
        // verification time leaves the date cell empty.
        foreach (var encounter in _pharmacyData.Encounters())
            grid.Rows[grid.Rows.Add(encounter.VerifiedAt?.ToString("dd/MM/yyyy HH:mm"), encounter.EntityName, PharmacyStatus(encounter), encounter.ReservationCode, $"{encounter.Allocation?.Amount ?? 0m:N2} Kz", encounter.FiscalDocumentNumber)].Tag = encounter;
        // The row index check ignores double-clicks on the column header, which has index -1. The
        // open account is passed only when it is the same account as the encounter, so details for
        // other encounters open without a live account.
        grid.CellDoubleClick += (_, args) => { if (args.RowIndex >= 0 && grid.Rows[args.RowIndex].Tag is PharmacyEncounter encounter) ShowEncounterDetails(encounter, _sale.CurrentAccount?.Id == encounter.AccountId ? _sale.CurrentAccount : null); };
        var close = new Button { Text = "Voltar", Dock = DockStyle.Bottom, Height = 44, DialogResult = DialogResult.Cancel };
        screen.Controls.Add(grid);
        screen.Controls.Add(close);
        screen.CancelButton = close;
        screen.ShowDialog(this);
    }

    /// <summary>
    /// Runs after the fiscal document has been issued. It records the document id and number, the
    /// account's participation and the closing time on the encounter, and marks the claim as not
    /// yet submitted.
    /// </summary>
    private void PharmacySaleIssued(Account account, ErpFiscalIssueResult issued)
    {
        try
        {
            var encounter = _pharmacyData.Encounter(account.Id);
            encounter.FiscalDocumentId = issued.DocumentId;
            encounter.FiscalDocumentNumber = issued.DocumentNumber;
            encounter.Allocation = account.Participation;
            encounter.ClosedAt = DateTime.Now;
            encounter.ClaimStatus = "Documento Zenvitor emitido; não submetido à ADV";
            _pharmacyData.SaveEncounter(encounter);
        }
        catch (Exception)
        {
            // Any failure while saving is caught and turned into a warning, because the document
            // already exists. The message gives the document number and tells the operator not to
            // repeat the sale.
            _ = PosMessageBox.Show(this, "O documento " + issued.DocumentNumber + " foi emitido. Não foi possível actualizar o dossier local ADV. Registe esta referência para reconciliação; não repita a venda.", "Dossier ADV", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void BuildLayout()
    {
        // The grid is configured before it is handed to PharmacyScreen, which lays it out together
        // with the search, action and total controls.
        ConfigureGrid();
        _pharmacyScreen = new PharmacyScreen(_themeManager, _grid, _searchControl, _actions, _customerActionHost, _subtotal, _discountTotal, _total) { Dock = DockStyle.Fill };
        Controls.Add(_pharmacyScreen);
        // The theme button is kept in a field because ShowMainMenu anchors the menu to this
        // button's parent.
        _themeButton = HeaderToolButton(_themeManager.ToggleIconName, ToggleTheme);
        _pharmacyScreen.HeaderTools.Controls.Add(_themeButton);
        _pharmacyScreen.HeaderTools.Controls.Add(HeaderToolButton("menu", ShowMainMenu));
        _pharmacyScreen.BrandClicked += (_, _) => Execute(OpenDashboard);
        _pharmacyScreen.TerminalClicked += (_, _) => Execute(OpenShifts);
        // showDetails makes a click on the connection indicator show the checks as running.
        _pharmacyScreen.ConnectionClicked += async (_, _) => await RefreshSyncHealthAsync(showDetails: true);
        _pharmacyScreen.ParticipationDetailsClicked += (_, _) => Execute(() => ShowPharmacyDetails());
        _pharmacyScreen.ProductDetailsClicked += (_, _) => Execute(() => ShowPharmacyProduct());
        _syncStatusCard = new PosStatusCard("LIGAÇÃO", string.Empty, "recover") { StatusText = "A VALIDAR" };

        _searchControl.TitleText = "Pesquisar por código de barras, nome comercial, princípio ativo, referência ou código interno…";
        _searchControl.ShortcutText = "F3";
        _search.AccessibleName = "Pesquisa de medicamentos e artigos";
        _feedback.Text = "Leia um código de barras ou introduza a pesquisa.";

        BuildMainMenu();
        // Sets the clock once right away so it is not blank until the first timer tick.
        UpdateClock();
        _clockTimer.Tick += (_, _) => UpdateClock();
        _clockTimer.Start();
    }

    private static Label MetricValue() => new() { Text = "0,00 Kz", Font = new System.Drawing.Font("Segoe UI Semibold", 21F), AutoEllipsis = true };

    private void ConfigureGrid()
    {
        _grid.ConfigureSalesGrid();
        _grid.AccessibleName = "Itens da venda actual";
        _grid.AccessibleDescription = "Grelha de descrição, quantidade, unidade, preço, desconto, IVA e total.";
    }

    /// <summary>
    /// Both hosts are cleared first, so calling this again rebuilds the buttons instead of adding
    /// duplicates.
    /// </summary>
    private void BuildActions()
    {
        _customerActionHost.Controls.Clear();
        _pharmacyScreen.PaymentHost.Controls.Clear();

        _customerButton = ActionButton("Selecionar cliente", "customer", "F2", SelectCustomer, PosThemeRole.Surface);
        _customerButton.Dock = DockStyle.Fill;
        _customerButton.Margin = Padding.Empty;
        // A long press on the customer button clears the customer, while a normal click selects
        // one.
        _customerButton.LongPressed += (_, _) => Execute(ClearCustomer);
        _customerActionHost.Controls.Add(_customerButton);

        AddAction("Consultar receita", "fiscal", "F4", () => ShowPharmacyPrescription());
        AddAction("Aplicar comparticipação", "participation", "F5", Participation);
        // EffectiveShortcut can return an empty string, in which case the drawer button has no
        // shortcut.
        if (_settings.CashDrawer.Enabled) AddAction("Abrir gaveta", "printer", EffectiveShortcut("CashDrawer"), OpenCashDrawer);
        if (Feature(MiniFeature.ChangeQuantity)) AddAction("Alterar quantidade", "price", "F6", SetQuantityFromKeypad);
        if (Feature(MiniFeature.RemoveProduct)) AddAction("Remover item", "delete", "Del", RemoveSelected);
        if (Feature(MiniFeature.SuspendedSales)) { AddAction("Suspender atendimento", "suspend", "F8", SuspendSale); AddAction("Recuperar atendimento", "recover", "F9", ResumeSale); }

        _closeSaleButton = ActionButton("Finalizar atendimento", "close", "F12", CloseSale, PosThemeRole.PrimaryAction);
        _closeSaleButton.Dock = DockStyle.Fill;
        _closeSaleButton.Margin = new Padding(0, 0, 0, 6);
        _closeSaleButton.Subtitle = "Pagamento será realizado na próxima tela";
        // A long press on the close button asks to reset the current sale, while a normal click
        // closes it.
        _closeSaleButton.LongPressed += (_, _) => Execute(ConfirmResetCurrentSale);
        _pharmacyScreen.PaymentHost.Controls.Add(_closeSaleButton, 0, 0);

        // This button calls the same CloseSale as the main close button. The column and row
        // arguments put the close button in row 0 and this button in row 1 of the payment host.
        var partialPayment = ActionButton("Pagamento parcial / Múltiplos meios", "price", "F11", CloseSale, PosThemeRole.Surface);
        partialPayment.Dock = DockStyle.Fill;
        partialPayment.Margin = Padding.Empty;
        _pharmacyScreen.PaymentHost.Controls.Add(partialPayment, 0, 1);
        // Applied after all buttons are added so the newly created action buttons are styled.
        _themeManager.Apply(_actions);
        ResizeActionButtons();
    }

    private PharmacyActionButton AddAction(string caption, string iconName, string shortcut, Action action, PosThemeRole role = PosThemeRole.Surface)
    {
        var button = ActionButton(caption, iconName, shortcut, action, role);
        button.Margin = Padding.Empty;
        _actions.Controls.Add(button);
        return button;
    }

    private PharmacyActionButton ActionButton(string caption, string iconName, string shortcut, Action action, PosThemeRole role)
    {
        var button = new PharmacyActionButton(caption, iconName, shortcut) { AccessibleName = caption };
        // Every click goes through Execute. Registering the button with the theme manager under
        // its role lets theme changes restyle it.
        button.Click += (_, _) => Execute(action);
        _themeManager.Register(button, role);
        return button;
    }

    private PharmacyActionButton HeaderToolButton(string iconName, Action action)
    {
        var button = ActionButton(string.Empty, iconName, string.Empty, action, PosThemeRole.Header);
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(3, 0, 0, 0);
        return button;
    }

    /// <summary>
    /// Items are cleared first so rebuilding the menu does not duplicate entries.
    /// </summary>
    private void BuildMainMenu()
    {
        _mainMenu.Items.Clear();
        AddMenu("Dashboard", OpenDashboard);
        AddMenu("Relatórios extras", OpenExtraReports);
        AddMenu("Vendas online", OpenOnlineOrders);
        AddMenu("Artigos", OpenProducts);
        AddMenu("Turno", OpenShifts);
        AddMenu("Configuração POS", OpenErpSettings);
        _mainMenu.Items.Add(new ToolStripSeparator());
        AddMenu("Ficha farmacêutica", () => ShowPharmacyProduct());
        AddMenu("Configuração ADV / Farmácia", () => ShowPharmacySettings());
        AddMenu("Dossiers e histórico ADV", () => ShowPharmacyDossiers());
        AddMenu("Comparticipação Zenvitor", OpenParticipationSettings);
        // When the cash drawer is disabled, its menu entry is replaced by a link to the POS
        // settings.
        if (_settings.CashDrawer.Enabled) AddMenu("Abrir gaveta", OpenCashDrawer);
        else AddMenu("Configurar abertura da gaveta", OpenErpSettings);
        if (Feature(MiniFeature.Promotions)) AddMenu("Promoções / preços", OpenPromotions);
        if (Feature(MiniFeature.ChangeUnitPrice)) AddMenu("PVP / Unidade", CyclePriceUnit);
        if (Feature(MiniFeature.CashWithdrawal)) AddMenu("Sangria", CashWithdrawal);
        AddMenu("Tipo de documento", ChangeDocumentType);
        AddMenu("Terminar sessão", Logout);
        AddMenu("Sair da aplicação", ExitApplication);
    }

    private void AddMenu(string text, Action action)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => Execute(action);
        _mainMenu.Items.Add(item);
    }

    private void ShowMainMenu()
    {
        // Returns silently until the theme button has been placed in a parent.
        if (_themeButton?.Parent is not Control parent) return;
        _themeManager.Apply(_mainMenu);
        // Aligns the menu's right edge with the parent's right edge, just below it. For example, a
        // 300-wide parent and a 220-wide menu give x = 80, while a 400-wide menu is clamped to x =
        // 0.
        _mainMenu.Show(parent, new System.Drawing.Point(Math.Max(0, parent.Width - _mainMenu.Width), parent.Height));
    }

    /// <summary>
    /// Returns the configured key trimmed and upper-cased, for example " f7 " becomes "F7". A
    /// missing or blank entry returns an empty string.
    /// </summary>
    private string Shortcut(string operation) => _settings.Shortcuts.TryGetValue(operation, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim().ToUpperInvariant() : string.Empty;

    /// <summary>
    /// Gives the operation its configured key only if it is the first operation in the list below
    /// that uses that key. If "Customer" and "CashDrawer" share F7, "Customer" comes first, so
    /// "CashDrawer" gets an empty string. An operation missing from the list always gets an empty
    /// string.
    /// </summary>
    private string EffectiveShortcut(string operation)
    {
        var configured = Shortcut(operation);
        if (string.IsNullOrWhiteSpace(configured)) return string.Empty;
        var duplicateOperation = new[]
        {
            "Customer", "QuantityInput", "Quantity",
            "Remove", "Discount", "PriceInput",
            "UnitPrice", "PriceUnit", "TaxRate",
            "Scale", "Promotions", "Participation",
            "CashDrawer", "SuspendSale", "ResumeSale",
            "CloseSale", "CashWithdrawal", "Calculator",
            "Search"
        }.FirstOrDefault(candidate => string.Equals(Shortcut(candidate), configured, StringComparison.OrdinalIgnoreCase));
        return string.Equals(duplicateOperation, operation, StringComparison.OrdinalIgnoreCase) ? configured : string.Empty;
    }

    private void OpenDashboard()
    {
        if (!CanOpenDashboard()) throw new System.InvalidOperationException("O perfil não permite consultar o dashboard do POS.");
        using var form = new Zenvitor.PosGourmet.WinForms.DashboardForm(_reports, _user, _whatsApp, _creditNotes, _erpSettings, _operations, _documentOperations, _customers, _fiscalWriter, _permissionReader, _permissions, _sale.BaseService, themeToggleEnabled: false, isDarkTheme: _themeManager.Mode == Zenvitor.PosMini.Core.PosThemeMode.Dark, onThemeChanged: dark =>
        {
            // Toggles only when the dashboard's choice differs from the current mode, so repeated
            // callbacks do not flip the theme back. The runtime theme mode is then set to match.
            if ((_themeManager.Mode == PosThemeMode.Dark) != dark) _themeManager.Toggle(this);
            Theme.SetRuntimeMode(dark);
        });
        ModalMask.ShowDialog(form, this);
    }

    private void OpenExtraReports()
    {
        if (!_user.CanAccessReports) throw new InvalidOperationException("O perfil não permite consultar relatórios.");
        using var form = new ExtraReportsForm(_extraReports, _configuration, _user, _permissions, _erpSettings, _themeManager.Mode == Zenvitor.PosMini.Core.PosThemeMode.Dark);
        ModalMask.ShowDialog(form, this);
    }

    private void OpenProducts()
    {
        if (!_permissions.AllowsArticle("view") && !_user.CanManageCatalog) throw new System.InvalidOperationException("O perfil não permite consultar a gestão de artigos.");
        using var form = new PharmacyProductManagementForm(_configuration, _productManager, _user, _permissions);
        ModalMask.ShowDialog(form, this);
        // The catalog reload, shown under a wait overlay, and the display refreshes run only when
        // the product form reports a change.
        if (!form.Changed) return;
        using var _ = PosWaitOverlay.Show(this, "A actualizar o catálogo de artigos…");
        _sale.BaseService.ReplaceProducts(_catalogReader.Read().Products);
        RefreshCustomerDisplay(); RefreshAll();
    }

    private void OpenShifts()
    {
        if (!CanOpenShifts()) throw new System.InvalidOperationException("O perfil não permite gerir turnos.");
        using var form = new ShiftManagementForm(_operations, _user, _whatsApp, _erpSettings, permissions: _permissions, sale: _sale.BaseService);
        ModalMask.ShowDialog(form, this);
        ReloadOperationalContext();
        RefreshAll();
    }

    private void OpenErpSettings()
    {
        if (!_user.CanManageCatalog) throw new System.InvalidOperationException("O perfil não permite alterar a configuração do POS.");
        using var form = new PosSettingsForm(_erpSettings, _customerDisplaySettings, false, true, OpenSettings, "OPÇÕES POS FARMÁCIA");
        ModalMask.ShowDialog(form, this);
        // After the settings dialog, the operational context, customer display, line display and
        // scanner are all reloaded, so device and display settings are read again.
        ReloadOperationalContext();
        RefreshCustomerDisplay(recreate: true, showError: true);
        RefreshAll();
        _lineDisplay.Reload();
        StartScanner();
    }

    private void Logout()
    {
        if (!PrepareToLeave("Terminar a sessão do operador?")) return;
        // The flag is set before Close so it is already true while the form is closing.
        LogoutRequested = true;
        Close();
    }

    private void ExitApplication()
    {
        if (!PrepareToLeave("Sair do Zenvitor POS Farmácia?")) return;
        Close();
    }

    /// <summary>
    /// Returns false and changes nothing if the operator does not answer Yes. Otherwise it settles
    /// the open sale before leaving.
    /// </summary>
    private bool PrepareToLeave(string question)
    {
        if (PosMessageBox.Show(this, question, "Zenvitor POS Farmácia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        // A sale with at least one non-removed line is suspended so it can be resumed later. An
        // account with only removed lines, or no account at all, goes to AbandonEmptySale instead.
        if (_sale.CurrentAccount is { } sale && sale.Lines.Any(line => !line.IsRemoved)) _sale.SuspendCurrent();
        else _sale.AbandonEmptySale();
        return true;
    }
}
