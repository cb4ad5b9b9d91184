/*
 * Runs the pharmacy sales window: it builds the header cards, basket grid and action bar, then
 * keeps the insurer co-payment state of the current account in step with what is shown. A
 * per-company store of pharmacy encounters is keyed by account id, and the delegate properties set
 * in InitializePharmacy read from it so the grid can ask for each line's co-paid amount and batch
 * label. RefreshPharmacy recomputes the co-payment card from that encounter.
 * ShowPharmacyParticipation authorises co-payment in one of three ways: manual registration, a
 * local test or no-provider flow, or a validated claim. It rolls the encounter back to a snapshot
 * whenever a step fails.
 */
using System.Drawing;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosFarmacia.Adv;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosMini.WinForms;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Collaborators received from the constructor; the form keeps them for its whole life and
    /// disposes only the ones it creates itself or the online order manager.
    /// </summary>
    private readonly ZenvitorErpConfiguration _configuration; private readonly ErpUserSession _user; private readonly MiniSaleService _sale; private readonly MiniSettings _settings; private readonly IMiniSettingsStore _settingsStore; private readonly AccessErpOperationsManager _operations; private readonly AccessErpCustomerManager _customers; private readonly AccessErpFiscalDocumentWriter _fiscalWriter; private readonly SupervisorAuthorizationService _authorization; private readonly AccessErpMiniLinePermissionReader _linePermissions; private readonly CashWithdrawalService _withdrawals; private readonly AccessErpReportReader _reports;
    private readonly AccessErpExtraReportReader _extraReports; private readonly AccessErpProductManager _productManager; private readonly AccessErpCatalogReader _catalogReader; private readonly AccessErpPosSettingsManager _erpSettings; private readonly AccessErpPriceListManager _priceLists; private readonly ZenvitorWhatsAppService _whatsApp; private readonly AccessErpCreditNoteManager _creditNotes; private readonly AccessErpDocumentOperationsManager _documentOperations; private readonly AccessErpHotelReader _hotel; private readonly Zenvitor.PosGourmet.WinForms.CustomerDisplaySettingsManager _customerDisplaySettings; private Zenvitor.PosGourmet.WinForms.CustomerDisplayForm? _customerDisplay;
    private readonly AccessErpPosPermissionReader _permissionReader; private readonly ErpPosPermissionMap _permissions; private readonly OnlineOrderManager _onlineOrderManager; private readonly AccessErpOnlineOrderStockReader _onlineOrderStockReader; private readonly IParticipationConfigurationStore _participationStore; private readonly ParticipationService _participationService; private readonly Zenvitor.PosGourmet.WinForms.LineDisplayController _lineDisplay;
    private readonly CompactTicketPrinter _ticketPrinter; private readonly ProductSearchService _productSearch; private readonly PluBarcodeDecoder _pluDecoder = new(); private readonly PosThemeManager _themeManager; private Zenvitor.PosGourmet.Infrastructure.SerialBarcodeScanner? _scanner;
    private readonly PharmacySearchControl _searchControl = new(); private TextBox _search => _searchControl.Input; private Label _feedback => _searchControl.FeedbackLabel; private readonly PosCustomerCard _customerCard = new(); private readonly Panel _customerActionHost = new() { Dock = DockStyle.Right, Margin = Padding.Empty }; private PharmacyActionButton? _customerButton;
    private readonly PosHeaderCard _operatorCard = new("CAIXA / OPERADOR", "—", "user"); private readonly PosHeaderCard _terminalCard = new("TERMINAL / TURNO", "—", "terminal"); private readonly PosHeaderCard _clockCard = new("DATA / HORA", "—", "calendar"); private readonly PosHeaderCard _printerStatus = new("IMPRESSORA", string.Empty, "printer") { StatusText = "A VALIDAR" }, _documentStatus = new("DOCUMENTO", "—", "fiscal") { Cursor = Cursors.Hand, TabStop = true };
    private readonly Label _total = new() { Text = "0,00 Kz", Font = new("Segoe UI", 31F, FontStyle.Bold) }; private readonly Label _subtotal = MetricValue(), _discountTotal = MetricValue(), _vatTotal = MetricValue(); private readonly Label _itemCount = MetricValue(), _quantityTotal = MetricValue();
    private readonly PharmacyProductGrid _grid = new(); private readonly FlowLayoutPanel _actions = new() { Dock = DockStyle.Right, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = Padding.Empty }; private readonly ContextMenuStrip _mainMenu = new() { ShowImageMargin = false, Font = new("Segoe UI", 10F) }; private readonly System.Windows.Forms.Timer _highlightTimer = new() { Interval = 1200 }, _clockTimer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _syncHealthTimer = new() { Interval = 30000 };
    private System.Windows.Forms.Timer? _onlineOrderTimer;
    private IReadOnlyList<ErpCashRegisterType> _cashRegisterTypes = Array.Empty<ErpCashRegisterType>();
    private int _workstationCashRegisterTypeId;
    /// <summary>
    /// Starts with the density for a 1920×1080 screen until the layout code picks a value for the
    /// real screen.
    /// </summary>
    private PosStatusCard? _syncStatusCard; private PharmacyActionButton? _themeButton, _closeSaleButton; private PosDensity _density = PosDensity.For(new(1920, 1080));
    private bool _refreshingOnlineOrders; private bool _refreshingSyncHealth; private Guid? _highlightedLine;
    /// <summary>
    /// These are marked null-forgiving because they are only assigned in InitializePharmacy, which
    /// the constructor calls after the layout is built.
    /// </summary>
    private PharmacyScreen _pharmacyScreen = null!; private PharmacyDataStore _pharmacyData = null!; private Zenvitor.PosFarmacia.Adv.AdvConfigurationStore _advConfiguration = null!; private PharmacyProductRepository _pharmacyCatalog = null!; private Dictionary<int, PharmacyProductProfile> _pharmacyProfiles = new();
    /// <summary>
    /// Delegates handed to other parts of the screen so they can query pharmacy data without
    /// holding the data store; InitializePharmacy assigns all four of them.
    /// </summary>
    internal bool LogoutRequested { get; private set; } internal Func<bool> PharmacyCanClose { get; set; } = null!; internal Func<int, PharmacyProductProfile?> PharmacyProductLookup { get; set; } = null!; internal Func<Guid, decimal> PharmacyLineParticipation { get; set; } = null!; internal Func<Guid, string> PharmacyLineLotLabel { get; set; } = null!;
    internal MainForm(ZenvitorErpConfiguration configuration, ErpUserSession user, MiniSaleService sale, MiniSettings settings, IMiniSettingsStore settingsStore, AccessErpOperationsManager operations, AccessErpCustomerManager customers, AccessErpFiscalDocumentWriter fiscalWriter, SupervisorAuthorizationService authorization, AccessErpMiniLinePermissionReader linePermissions, CashWithdrawalService withdrawals, AccessErpReportReader reports, AccessErpExtraReportReader extraReports, AccessErpProductManager productManager, AccessErpCatalogReader catalogReader, AccessErpPosSettingsManager erpSettings, AccessErpPriceListManager priceLists, ZenvitorWhatsAppService whatsApp, AccessErpCreditNoteManager creditNotes, AccessErpDocumentOperationsManager documentOperations, AccessErpHotelReader hotel, Zenvitor.PosGourmet.WinForms.CustomerDisplaySettingsManager customerDisplaySettings, AccessErpPosPermissionReader permissionReader, ErpPosPermissionMap permissions, OnlineOrderManager onlineOrderManager, AccessErpOnlineOrderStockReader onlineOrderStockReader, IParticipationConfigurationStore participationStore, ParticipationService participationService)
    {
        // The theme's runtime mode is set here, before any control is created, so the layout built
        // next picks up dark or light colours from the start.
        _configuration = configuration; _user = user; _sale = sale; _settings = settings; _settingsStore = settingsStore; _productSearch = new(new AccessErpProductSearchRepository(configuration, user)); _themeManager = new(settings, settingsStore); Zenvitor.PosGourmet.WinForms.Theme.SetRuntimeMode(settings.ThemeMode == PosThemeMode.Dark); _operations = operations; _customers = customers; _fiscalWriter = fiscalWriter; _authorization = authorization; _linePermissions = linePermissions; _withdrawals = withdrawals; _reports = reports; _extraReports = extraReports; _productManager = productManager; _catalogReader = catalogReader; _erpSettings = erpSettings; _priceLists = priceLists; _whatsApp = whatsApp; _creditNotes = creditNotes; _documentOperations = documentOperations; _hotel = hotel; _customerDisplaySettings = customerDisplaySettings; _permissionReader = permissionReader; _permissions = permissions; _lineDisplay = new Zenvitor.PosGourmet.WinForms.LineDisplayController(erpSettings, "POS FARMÁCIA"); _onlineOrderManager = onlineOrderManager; _onlineOrderStockReader = onlineOrderStockReader; _participationStore = participationStore; _participationService = participationService; _ticketPrinter = new(configuration);
        ReloadOperationalContext();
        // The order matters: the layout must exist before actions and events are wired, pharmacy
        // state must be loaded before the theme and first refresh paint the screen, and KeyPreview
        // lets the form see shortcut keys before the focused control does.
        Text = "Zenvitor POS Farmácia"; WindowState = FormWindowState.Maximized; MinimumSize = new(1024, 680); FormBorderStyle = FormBorderStyle.None; KeyPreview = true; Font = new("Segoe UI", 10F); AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new(96F, 96F); DoubleBuffered = true; SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Zenvitor.PosGourmet.WinForms.Theme.Ignore(this); BuildLayout(); BuildActions(); WireEvents(); InitializePharmacy(); ApplyCurrentTheme(); RefreshAll();
        // Stops and disposes the timers, scanner, online order manager, customer display and line
        // display when the window closes, so no timer tick fires on a disposed form.
        FormClosed += (_, _) => { _clockTimer.Stop(); _clockTimer.Dispose(); _syncHealthTimer.Stop(); _syncHealthTimer.Dispose(); _onlineOrderTimer?.Stop(); _onlineOrderTimer?.Dispose(); _scanner?.Dispose(); _onlineOrderManager.Dispose(); CloseCustomerDisplay(); _lineDisplay.Dispose(); };
    }
    private void InitializePharmacy()
    {
        _pharmacyData = new PharmacyDataStore(_configuration.CompanyId); _advConfiguration = new Zenvitor.PosFarmacia.Adv.AdvConfigurationStore(_configuration.CompanyId, PharmacyPaths.Root);
        _pharmacyCatalog = new PharmacyProductRepository(_configuration); _pharmacyProfiles = _pharmacyCatalog.Profiles().ToDictionary(p => p.ProductId);
        // Returns null for products with no pharmacy profile, because GetValueOrDefault is used on
        // the profile dictionary.
        PharmacyProductLookup = id => _pharmacyProfiles.GetValueOrDefault(id);
        // A line's co-paid amount counts only while the stored encounter still matches the
        // account. If there is no account, no encounter, the basket changed since authorisation,
        // or the line has no entry, the result is 0. Example: authorised 1 200 Kz on a line, then
        // a line is added, so IsCurrent fails and 0 is returned.
        PharmacyLineParticipation = id => _sale.CurrentAccount is { } account && _pharmacyData.Encounter(account.Id) is { } encounter && encounter.IsCurrent(account, PharmacyProductLookup) ? encounter.LineAmounts.GetValueOrDefault(id) : 0m;
        PharmacyLineLotLabel = id =>
        {
            PharmacyDispensingLine? line = _sale.CurrentAccount is { } account ? _pharmacyData.Encounter(account.Id).DispensingLines.FirstOrDefault(d => d.LineId == id) : null;
            // Picks one of three labels. With no dispensing line or a blank batch, the label is
            // the default batch. With a batch and an expiry of March 2026, it reads "Lote: L1  ·
            // Val.: 03/2026". With a batch but no expiry, it shows "Sem validade".
            return line is null || string.IsNullOrWhiteSpace(line.Lot) ? "Lote por defeito · sem validade" : line.Expiry.HasValue ? $"Lote: {line.Lot}  ·  Val.: {line.Expiry:MM/yyyy}" : $"Lote: {line.Lot}  ·  Sem validade";
        };
        // The close check for a sale is routed through ValidatePharmacyClose.
        PharmacyCanClose = ValidatePharmacyClose;
    }
    private void RefreshPharmacy()
    {
        // Pharmacy fields are assigned only in InitializePharmacy, so a refresh that comes before
        // that returns without touching them.
        if (_pharmacyData is null) return;
        bool advEnabled = _advConfiguration.Read().Enabled;
        bool participationSupported = _participationService.AvailableEntities().Count > 0;
        // The co-payment panel shows when either the external authorisation is switched on or at
        // least one participating entity is configured.
        _pharmacyScreen.SetParticipationVisible(advEnabled || participationSupported);
        // The product profiles are rebuilt on every refresh so changes to the catalogue take
        // effect in line lookups without reopening the window.
        _pharmacyProfiles = _pharmacyCatalog.Profiles().ToDictionary(p => p.ProductId);
        if (_sale.CurrentAccount is not { } account) { UpdatePharmacyParticipationPresentation("Sem entidade", "—", "Sem comparticipação", 0m, null); return; }
        PharmacyEncounter encounter = _pharmacyData.Encounter(account.Id);
        // An authorisation whose code is still applied to the account, but whose encounter no
        // longer matches the basket, is removed from the sale. The refresh then starts over, and
        // on that pass the code no longer matches, so this branch does not repeat.
        if (encounter.State == PharmacyAuthorizationState.Authorized && account.Participation?.AuthorizationCode == encounter.ReservationCode && !encounter.IsCurrent(account, PharmacyProductLookup)) { _sale.SetParticipation(null); RefreshAll(); return; }
        if (encounter.State is not PharmacyAuthorizationState.Draft and not PharmacyAuthorizationState.Cancelled)
        {
            bool current = encounter.IsCurrent(account, PharmacyProductLookup);
            // A matching encounter shows as authorised. A stale authorisation from the test
            // provider, recognised by the "Test|" identity prefix, keeps a test label. Any other
            // stale authorisation asks for revalidation. Pending and other states take their text
            // from PharmacyStatus.
            string verification = current ? "Autorizado" : encounter.State == PharmacyAuthorizationState.Authorized ? encounter.ProviderIdentity.StartsWith("Test|", StringComparison.Ordinal) ? "Autorizado em testes" : "Revalidar atendimento" : PharmacyStatus(encounter);
            // The amount shown is the encounter's allocation only while it still matches the
            // basket; otherwise 0 is shown.
            UpdatePharmacyParticipationPresentation(encounter.EntityName, "ADV / API", verification, current ? encounter.Allocation?.Amount ?? 0m : 0m, encounter.VerifiedAt);
            return;
        }
        // With no active encounter, a participation stored directly on the account is shown as a
        // manual registration with its own amount.
        if (account.Participation is not null) { UpdatePharmacyParticipationPresentation(account.Participation.EntityName, "Manual", "Registado", account.Participation.Amount, null); return; }
        UpdatePharmacyParticipationPresentation("Seleccionar entidade · F5", "—", "Sem comparticipação", 0m, null);
    }
    private void ShowPharmacyParticipation(ref bool handled)
    {
        // handled is set before the checks, so the caller treats the key as consumed even when an
        // empty basket throws here. An account whose lines are all removed counts as empty.
        handled = true; Account account = _sale.CurrentAccount ?? throw new InvalidOperationException("Adicione artigos antes de comparticipar."); if (!account.Lines.Any(l => !l.IsRemoved)) throw new InvalidOperationException("Adicione artigos antes de comparticipar.");
        using PharmacyEditorForm form = new("Comparticipação", "A entidade assume a parcela autorizada. O documento conserva o total integral, os impostos e o movimento de stock.", 850, 570);
        // The encounter is loaded once and edited in place by every handler below; the store only
        // changes when SaveEncounterStrict is called.
        PharmacyEncounter encounter = _pharmacyData.Encounter(account.Id);
        {
            IReadOnlyList<ParticipationEntityProfile> entities = _participationService.AvailableEntities();
            var entity = form.Field("Entidade comparticipadora", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DataSource = entities.ToList(), DisplayMember = nameof(ParticipationEntityProfile.EntityName) }, 48);
            // Preselects the entity already on the encounter, otherwise the first available one.
            entity.SelectedItem = entities.FirstOrDefault(item => item.EntityId == encounter.EntityId) ?? entities.FirstOrDefault();
            TextBox member = form.TextField("Número de beneficiário", encounter.MemberCode, false);
            // Maximum is assigned before Value in the initializer, because NumericUpDown rejects a
            // Value above its current Maximum (100 by default). The value is the existing
            // participation or the full total, clamped to 0..Total. For example, 6 000 on a 5 000
            // Kz sale becomes 5 000.
            var amount = form.Field("Valor manual (Kz)", new NumericUpDown { DecimalPlaces = 2, Maximum = account.Total, Value = Math.Clamp(account.Participation?.Amount ?? account.Total, 0m, account.Total), ThousandsSeparator = true }, 48);
            var status = form.Field("Método", new Label { TextAlign = ContentAlignment.MiddleLeft }, 60);
            form.Field("Receita / diagnóstico", new Label { Text = encounter.PrescriptionReference + "  ·  " + encounter.DiagnosisCode + "\nPreencher ou alterar em Consultar receita (F4).", AutoEllipsis = true }, 64);
            // Refreshes the beneficiary box and method label from the encounter; called after
            // every entity change and once before the dialog opens. The box stays enabled, so the
            // entity's read-only rule alone decides whether the number can be typed.
            void UpdateMode()
            {
                member.Text = encounter.MemberCode;
                member.Enabled = true;
                bool authorized = encounter.State == PharmacyAuthorizationState.Authorized && encounter.IsCurrent(account, PharmacyProductLookup);
                // Status text priority: first a matching authorisation, shown as test or as its
                // reservation number and code; then a manual one from the "NoProvider|" identity,
                // with the authority and reference; then no co-payment at all; otherwise the state
                // text from PharmacyStatus.
                status.Text = authorized ? encounter.ProviderIdentity.StartsWith("Test|", StringComparison.Ordinal) ? "Autorizado via API de teste" : $"Reserva {encounter.ReservationNumber} · {encounter.ReservationCode}" : encounter.ProviderIdentity.StartsWith("NoProvider|", StringComparison.Ordinal) ? $"Autorização manual por {encounter.Authorizer} · registo {encounter.ReservationCode}" : encounter.State == PharmacyAuthorizationState.Draft ? "Sem comparticipação; pagamento integral do cliente." : PharmacyStatus(encounter);
            }
            // The ADV flow (ParticipationDialogController) runs on this form's controls: it authorises
            // an AdvGateway entity, removes a co-payment and locks the amount of an API entity.
            // Wired first, so the status text set by UpdateMode below prevails.
            ParticipationDialogController adv = new() { account = account, encounter = encounter, entity = entity, amount = amount, status = status, owner = this, form = form, member = member };
            entity.SelectedIndexChanged += adv.OnEntityChanged;
            form.FormClosing += adv.OnFormClosing;
            adv.UpdateMode();
            entity.SelectedIndexChanged += (_, _) =>
            {
                ParticipationEntityProfile? selected = entity.SelectedItem as ParticipationEntityProfile;
                // An entity counts as manual when it uses native rules or is set to manual mode.
                // Only then is the beneficiary number editable and are default per-line amounts
                // restored or filled in.
                bool manual = selected?.UsesNativeRules == true || selected?.UsesApi == false;
                if (manual && selected is not null) PharmacyEncounterGuard.RestoreOrPopulateManualDefaults(encounter, selected, account.Lines, PharmacyProductLookup, PharmacyLineParticipation);
                // If nothing is selected, the encounter keeps its previous entity code and name.
                encounter.SetEntity(selected?.EntityId ?? encounter.EntityId, selected?.EntityName ?? encounter.EntityName); member.ReadOnly = !manual; member.BackColor = manual ? Theme.Raised : Theme.Input;
                UpdateMode();
            };
            UpdateMode();
            // busy guards against a second click while a request runs. A close with
            // CloseReason.None is cancelled unless busy is set, and the form.Close call inside the
            // handler runs while busy is still true.
            bool busy = false; form.FormClosing += (_, e) => { if (!busy && e.CloseReason == CloseReason.None) e.Cancel = true; };
            var apply = form.ActionButton("Autorizar", () => { }, true);
            adv.apply = apply;
            apply.Click += (_, _) =>
            {
                if (busy) return;
                // The encounter is captured before any change so that every failure path can
                // restore it with ReplaceWith.
                busy = true; PharmacyEncounterGuard before = PharmacyEncounterGuard.Capture(encounter);
                try
                {
                    if (entity.SelectedItem is not ParticipationEntityProfile selected) throw new InvalidOperationException("Seleccione a entidade comparticipadora.");
                    bool manual = selected.UsesNativeRules || !selected.UsesApi;
                    if (manual)
                    {
                        encounter.SetBeneficiary(member.Text);
                        // The per-line manual allocations must exist before registration, because
                        // encounter.LineAmounts is passed to Register below.
                        PharmacyEncounterGuard.EnsureManualAllocations(encounter, selected, account.Lines, PharmacyProductLookup, PharmacyLineParticipation);
                        // Entities that need dual authority cannot be registered until a
                        // professional has been recorded on the encounter.
                        if (encounter.Authority is null && selected.ValidationMode == ParticipationValidationMode.DualAuthority) throw new InvalidOperationException("Indique o profissional e diagnóstico no Acesso ADV antes da autorização manual.");
                        // A new manual code is built only for a fresh encounter, from the fiscal
                        // series and a six-digit document number. For example, series A, number 42
                        // gives "FAR-MAN-A/000042". Later registrations reuse the stored
                        // reservation code.
                        string manualCode = encounter.State == PharmacyAuthorizationState.Draft ? $"FAR-MAN-{account.FiscalSeries}/{account.Number:000000}" : encounter.ReservationCode;
                        // The amount registered is the one typed in the dialog, not the sum of the
                        // line allocations.
                        ParticipationAllocation allocation = _participationService.Register(account, encounter.EntityId, encounter.EntityName, selected.EntityId, selected.Type, encounter.MemberCode, amount.Value, manualCode, encounter.LineAmounts);
                        encounter.RecordManual(allocation, manualCode);
                    }
                    else
                    {
                        encounter.SetBeneficiary(member.Text);
                        AdvConfiguration config = _advConfiguration.Read();
                        // When the external authorisation is off, only the test and no-provider
                        // modes may go on. Test mode runs against a simulated provider, and
                        // no-provider mode passes null. The request carries the encounter,
                        // hospital bed and customer data.
                        if (!config.Enabled) { if (config.ProviderMode is not (AdvProviderMode.Test or AdvProviderMode.NoProvider)) throw new InvalidOperationException("A autorização automática ADV está desactivada nas definições."); PharmacyAuthorizationRequest localRequest = PharmacyAuthorizationRequest.Empty with { Entity = encounter.EntityId, EntityName = encounter.EntityName, Member = member.Text, Prescription = encounter.PrescriptionReference, Episode = encounter.AccessCode, Reference = encounter.ReservationCode, DocumentName = account.Number.ToString(), HospitalBedEpisode = encounter.HospitalBedEpisode, HospitalBedNumber = encounter.HospitalBedNumber, HospitalBedId = encounter.HospitalBedId, CustomerNif = account.CustomerTaxId, CustomerPhone = account.CustomerPhone }; PharmacyAuthorizationService local = config.ProviderMode == AdvProviderMode.Test ? new PharmacyAuthorizationService(new SimulatedPharmacyAuthorizationProvider()) : new PharmacyAuthorizationService(null); PharmacyPatientMatches localMatches = local.SearchPatient(localRequest);
                            // The patient search must return a match that is flagged as a
                            // beneficiary; otherwise its message becomes the error shown.
                            if (localMatches.Status != PharmacyAuthorizationStatus.Matched || !localMatches.Beneficiary) throw new InvalidOperationException(localMatches.Message);
                            // Test mode registers coverage directly unless the coverage is a
                            // specialty without an access code; every other case asks for
                            // authorisation. On approval, the sale gets an allocation of the
                            // encounter amount, or the full total, and the encounter is saved. The
                            // return skips the shared save, line pricing and dialog close below,
                            // so the dialog stays open after the refresh.
                            PharmacyAuthorizationResult localResult = (config.ProviderMode == AdvProviderMode.Test && (encounter.CoverageMode != PharmacyCoverageMode.Specialty || !string.IsNullOrWhiteSpace(encounter.AccessCode))) ? local.RegisterCoverage(localRequest, localMatches) : local.AuthorizeCoverage(localRequest, localMatches); if (!localResult.IsApproved) throw new InvalidOperationException(localResult.Message); encounter.RecordLocalProvider(localResult, config.ProviderMode == AdvProviderMode.Test ? "Test" : "NoProvider", AccessErpPosSettingsManager.ReadUserAlias(_configuration.ErpConnectionString, _user.UserId), AccessErpPosSettingsManager.ReadUserName(_configuration.ErpConnectionString, _user.UserId), localMatches); _sale.SetParticipation(new ParticipationAllocation(Guid.NewGuid(), localResult.Entity, localResult.EntityName, localResult.AccessCode, localResult.ReservationCode, encounter.Allocation?.Amount ?? account.Total, false, true)); _ = _pharmacyData.SaveEncounterStrict(encounter); RefreshAll(); return; }
                        if (selected.ProviderType == ParticipationProviderType.AdvGateway) { adv.OnApplyClick(apply, EventArgs.Empty); return; }
                        // The username falls back to the numeric user id and the authoriser name
                        // to empty when the alias or name cannot be read.
                        string username = AccessErpPosSettingsManager.ReadUserAlias(_configuration.ErpConnectionString, _user.UserId) ?? _user.UserId.ToString();
                        string authorizer = AccessErpPosSettingsManager.ReadUserName(_configuration.ErpConnectionString, _user.UserId) ?? string.Empty;
                        string password = PharmacyEmployeePasswordPrompt.RequestUniqueKeySequence(username);
                        // The claim lists only lines that are not removed, each with its quantity,
                        // total and the generated item code for its product name.
                        ParticipationClaimRequest claim = new(account, encounter.EntityId, encounter.EntityName, encounter.MemberCode, username, password, account.Lines.Where(l => !l.IsRemoved).Select(l => new ParticipationClaimLine(l.Id, l.ProductId, l.Description, l.Quantity, l.Total, GeneratedPharmacyItemCode(l.Description)!)).ToList(), AdvAccessPhone: encounter.EffectiveAccessPhone ?? string.Empty); 
                        if (encounter.CoverageMode != PharmacyCoverageMode.Specialty)
                            claim = claim with { ClientName = account.CustomerName };
                        ParticipationClaimResult result = _participationService.Validate(claim);
                        // On refusal, a zero-amount registration is recorded under the refusal
                        // code or "AUT-RECUSADO". The encounter is cleared and marked as rejected
                        // with a fingerprint of the credentials, and the reason is thrown so the
                        // dialog shows it.
                        if (!result.IsAuthorized) { string code = result.AuthorizationCode ?? "AUT-RECUSADO"; _participationService.Register(account, encounter.EntityId, encounter.EntityName, selected.EntityId, selected.Type, encounter.MemberCode, 0m, code, encounter.LineAmounts); encounter.ClearState(); encounter.RecordRejection(result.Reason ?? "A API Farmácia recusou a autorização.", code, username, authorizer, PharmacyEmployeePin.CredentialFingerprint(username, password)); throw new InvalidOperationException(result.Reason ?? "A API Farmácia recusou a autorização."); }
                        if (selected.IsApiFarmacia)
                        {
                            // For API Farmácia entities, the encounter is moved to the catalogue's
                            // hospital-type API Farmácia entity, and the sale fails if none
                            // exists.
                            ParticipationEntityProfile? advProfile = _participationService.AvailableEntities().FirstOrDefault(item => item.Type == ParticipationType.Hospital && item.IsApiFarmacia);
                            if (advProfile is null) throw new InvalidOperationException("O catálogo não contém a entidade comparticipadora autorizada.");
                            encounter.SetEntity(advProfile.EntityId, advProfile.EntityName);
                        }
                        // Only an Approved status becomes Authorized; any other authorised result
                        // is kept in review.
                        encounter.RecordAuthorization(result.Status == PharmacyAuthorizationStatus.Approved ? PharmacyAuthorizationState.Authorized : PharmacyAuthorizationState.InReview, result.AuthorizationCode ?? string.Empty, result.Reservation, result.Episode, result.Message, username, authorizer, encounter.MemberStatus, encounter.PatientIdentification);
                        RecordReservationLots(account, encounter, result.Reservation);
                        // Registration uses the amount returned by the claim, not the value typed
                        // in the dialog, and the selected entity's type, as the other
                        // registrations do.
                        ParticipationAllocation reserved = _participationService.Register(account, encounter.EntityId, encounter.EntityName, selected.EntityId, selected.Type, encounter.MemberCode, result.Amount, result.AuthorizationCode ?? string.Empty, encounter.LineAmounts);
                        // Authorisation is recorded a second time after Register, reusing the
                        // encounter's own state, code, message and users together with the same
                        // reservation and episode.
                        encounter.RecordAuthorization(encounter.State, encounter.ReservationCode!, result.Reservation, result.Episode, encounter.Message, encounter.Username ?? string.Empty, encounter.Authorizer ?? string.Empty, encounter.MemberStatus, encounter.PatientIdentification);
                        encounter.RecordAllocation(reserved);
                    }
                    // The encounter is saved before line pricing so the pricing reads the new
                    // allocation; the result of the save is discarded.
                    _ = _pharmacyData.SaveEncounterStrict(encounter);
                    try { ApplyFinalLinePricing(); }
                    catch { encounter.ReplaceWith(before); _ = _pharmacyData.SaveEncounterStrict(encounter); throw; }
                    form.DialogResult = DialogResult.OK; form.Close();
                }
                catch (Exception ex) { encounter.ReplaceWith(before); MessageBox.Show(ex.Message, "Comparticipação", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { apply.Enabled = !adv.busy; busy = false; }
            };
            form.ActionButton("Retirar manual", adv.RemoveParticipation, false);
            form.ShowDialog(this);
            // The screen is refreshed whether the dialog ended with an authorisation or was
            // dismissed.
            RefreshAll();
        }
    }

    /// <summary>
    /// Opening the pharmacy settings needs either catalogue management rights or the article edit
    /// permission. The screen is refreshed afterwards so a change to the authorisation switch
    /// updates the co-payment panel.
    /// </summary>
    private void ShowPharmacySettings() { if (!_user.CanManageCatalog && !_permissions.AllowsArticle("edit")) throw new InvalidOperationException("O perfil não permite alterar a configuração da farmácia."); using AdvSettingsDialog dialog = new(_advConfiguration, OpenParticipationSettings); dialog.ShowDialog(this); RefreshAll(); }

    private void ApplyFinalLinePricing() => ApplyFinalLinePricing(_sale, _pharmacyData, PharmacyProductLookup, ProviderIdentity(_advConfiguration.Read()));

    /// <summary>
    /// Puts the saved encounter's allocation on the sale. Its lines share the allocated amount in
    /// proportion to their recorded amounts, or to their totals when none are recorded, the last
    /// line taking the rounding. An authorisation is bound to the basket as it now stands and to
    /// the ADV configuration in force, which the close check compares again.
    /// </summary>
    internal static void ApplyFinalLinePricing(MiniSaleService sale, PharmacyDataStore data, Func<int, PharmacyProductProfile?> lookup, string providerIdentity)
    {
        Account account = sale.CurrentAccount ?? throw new InvalidOperationException("Não existe atendimento activo.");
        PharmacyEncounter encounter = data.Encounter(account.Id);
        ParticipationAllocation allocation = encounter.Allocation ?? throw new InvalidOperationException("O atendimento não tem comparticipação registada.");
        List<OrderLine> lines = account.Lines.Where(line => !line.IsRemoved).ToList();
        Dictionary<Guid, decimal> recorded = encounter.LineAmounts;
        Func<OrderLine, decimal> weight = lines.Any(line => recorded.GetValueOrDefault(line.Id) > 0m) ? line => recorded.GetValueOrDefault(line.Id) : line => line.Total;
        decimal weights = lines.Sum(weight), left = allocation.Amount;
        encounter.LineAmounts = [];
        for (int index = 0; index < lines.Count && weights > 0m; index++)
        {
            decimal share = index == lines.Count - 1 ? left : Money.Round(allocation.Amount * weight(lines[index]) / weights);
            encounter.LineAmounts[lines[index].Id] = share; left -= share;
        }
        if (encounter.State == PharmacyAuthorizationState.Authorized) { encounter.ProviderIdentity = providerIdentity; encounter.Fingerprint = PharmacyEncounter.ComputeFingerprint(account, encounter, lookup); }
        data.SaveEncounterStrict(encounter);
        sale.SetParticipation(allocation);
    }

    /// <summary>The code a claim gives an article, made from its name, so a name always gets the same code; none for a blank name.</summary>
    internal static string? GeneratedPharmacyItemCode(string name) =>
        string.IsNullOrWhiteSpace(name) ? null : "FAR-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(name.Trim().ToUpperInvariant()))).Substring(0, 12);

    /// <summary>
    /// Fixes the lots dispensed under a reservation: each active line still without one gets the
    /// default lot, as the prescription screen (F4) would store it, so saving that screen later
    /// leaves the authorised basket unchanged.
    /// </summary>
    internal static void RecordReservationLots(Account account, PharmacyEncounter encounter, string? reservation)
    {
        if (string.IsNullOrWhiteSpace(reservation)) return;
        foreach (OrderLine line in account.Lines.Where(line => !line.IsRemoved && encounter.DispensingLines.All(lot => lot.LineId != line.Id)))
            encounter.DispensingLines.Add(new PharmacyDispensingLine { LineId = line.Id, Lot = PharmacyDispensingLine.DefaultLot });
    }
}
