/*
 * Keeps the till settings, builds the sales repository and stores per-company pharmacy records.
 * Settings come from a single JSON file or, on first run, from defaults with pharmacy shortcut
 * keys laid over them. Medicine profiles and dispensing encounters are JSON files under
 * empresa-{id}. Each read or write holds an exclusive sidecar lock file, and writes go through a
 * temporary file. An encounter stores a SHA-256 fingerprint of the sale, and IsCurrent compares it
 * against a fresh one to decide whether an authorisation still applies. The editor dialog gives
 * subclasses a description header, a scrolling two-column field grid and a right-aligned action
 * bar.
 */
using System.Data.Odbc;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosFarmacia.Adv;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;

namespace Zenvitor.PosMini.WinForms;

internal sealed class PharmacySettingsStore : IMiniSettingsStore
{
    /// <summary>
    /// There is one settings file for all companies, unlike the data store, which keeps a folder
    /// per company.
    /// </summary>
    private readonly string _path = Path.Combine(PharmacyPaths.Root, "settings.json");

    public MiniSettings Load()
    {
        // A saved file is returned as it is, so the shortcut overrides below apply only when no
        // file exists yet.
        if (File.Exists(_path)) return new JsonMiniSettingsStore(_path).Load();
        var settings = new MiniSettings();
        RestoreShortcuts(settings);
        return settings;
    }

    public void Save(MiniSettings settings) =>
        new JsonMiniSettingsStore(_path).Save(settings);

    /// <summary>
    /// Replaces the whole shortcut map, so any customised binding is lost. Defaults that are not
    /// named in the list keep their default key. Validate runs after the overrides so it sees the
    /// final map.
    /// </summary>
    internal static void RestoreShortcuts(MiniSettings settings)
    {
        settings.Shortcuts = MiniSettings.DefaultShortcuts();
        foreach (var shortcut in new Dictionary<string, string>
        {
            ["Search"] = "Ctrl+F", ["Customer"] = "F2", ["Quantity"] = "",
            ["QuantityInput"] = "F6", ["Participation"] = "F5",
            ["CashDrawer"] = "Ctrl+D", ["CloseSale"] = "F12",
            ["Discount"] = "Ctrl+F10", ["Prescription"] = "F4",
            ["ParticipationDetails"] = "F10", ["MultiplePayment"] = "F11"
        }) settings.Shortcuts[shortcut.Key] = shortcut.Value;
        settings.Validate();
    }
}

internal static class PharmacyComposition
{
    internal static IPosRepository CreateRepository(ZenvitorErpConfiguration configuration, ErpUserSession session)
    {
        // Sales are kept in the company's own vendas.json, and the sample catalogue is turned off.
        var local = new JsonPosRepository(PharmacyPaths.CompanyFile(configuration.CompanyId, "vendas.json"), allowSampleCatalog: false);
        // The room and the counter table are built in memory with the same Id, -20001. The counter
        // points back to the room through RoomId and copies its name.
        Room room = new() { Id = MiniErpComposition.VirtualRoomId, Name = "POS Farmácia", Description = "Balcão de farmácia" };
        DiningTable counter = new()
        {
            Id = MiniErpComposition.VirtualTableId, RoomId = room.Id, RoomName = room.Name, Name = "Balcão"
        };
        var reader = new AccessErpCatalogReader(configuration, session, false);
        return new ErpCatalogOverlayRepository(local, reader, [room], [counter]);
    }
}

/// <summary>
/// Profiles are keyed by ProductId. SaveProduct keeps at most one entry per id.
/// </summary>
internal sealed class PharmacyProductProfile
{
    public int ProductId { get; set; }
    public string ActiveIngredient { get; set; } = "";
    public string Dosage { get; set; } = "";
    public string Presentation { get; set; } = "";
    public string GenericAlternative { get; set; } = "";
    public string MedicalActCode { get; set; } = "";
    public bool RequiresPrescription { get; set; }
}

/// <summary>
/// LineId ties a lot and expiry to an account line. The fingerprint embeds the matching entry, so
/// editing a lot changes the hash.
/// </summary>
internal sealed class PharmacyDispensingLine
{
    internal const string DefaultLot = "LOTE-PADRAO";
    public Guid LineId { get; set; }
    public string Lot { get; set; } = "";
    public DateTime? Expiry { get; set; }
}

/// <summary>
/// Encounters are keyed by AccountId, and each one is stored in its own file named from that Guid.
/// </summary>
internal sealed class PharmacyEncounter
{
    public Guid AccountId { get; set; }
    public string PrescriptionReference { get; set; } = "";
    public string Prescriber { get; set; } = "";
    public string DiagnosisCode { get; set; } = "";
    public string MemberCode { get; set; } = "";
    public string EntityName { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string ProviderIdentity { get; set; } = "";
    public string ReservationCode { get; set; } = "";
    public string Message { get; set; } = "";
    public string PortalUrl { get; set; } = "";
    public DateTime? DiagnosisDate { get; set; }
    public DateTime? SymptomsDate { get; set; }
    public int EntityId { get; set; }
    public PharmacyAuthorizationState State { get; set; }
    public DateTime? VerifiedAt { get; set; }
    public Dictionary<Guid, decimal> LineAmounts { get; set; } = [];
    public List<PharmacyDispensingLine> DispensingLines { get; set; } = [];
    public ParticipationAllocation? Allocation { get; set; }
    public AdvReservationRequest? Request { get; set; }
    public int FiscalDocumentId { get; set; }
    public string FiscalDocumentNumber { get; set; } = "";
    public string ClaimStatus { get; set; } = "Não submetida à ADV";
    public string ClaimCode { get; set; } = "";
    public bool ClaimOutcomeUnknown { get; set; }
    public List<string> SubmittedNoteNumbers { get; set; } = [];
    public string PendingNoteNumber { get; set; } = "";
    public string ReconciliationNote { get; set; } = "";
    public DateTime? ClosedAt { get; set; }
    /// <summary>The access (episode) code of the coverage; a specialty needs one before it can be registered.</summary>
    public string AccessCode { get; set; } = "";
    public PharmacyCoverageMode CoverageMode { get; set; }
    /// <summary>The professional recorded for entities that need a second authority.</summary>
    public string? Authority { get; set; }
    public string ReservationNumber { get; set; } = "";
    public string? Username { get; set; }
    public string? Authorizer { get; set; }
    public string? MemberStatus { get; set; }
    public string? PatientIdentification { get; set; }
    public string HospitalBedEpisode { get; set; } = "";
    public string HospitalBedNumber { get; set; } = "";
    public int HospitalBedId { get; set; }
    /// <summary>Who was refused, without keeping the key they typed.</summary>
    public string CredentialFingerprint { get; set; } = "";
    internal string? EffectiveAccessPhone => Request?.MemberPhoneNo;

    /// <summary>
    /// Serialises the customer identity, the clinical fields and the non-removed lines, ordered by
    /// Id, then hashes the bytes and returns uppercase hex. Property order is part of the JSON, so
    /// reordering these members changes every hash already stored. For example, removing one line
    /// or changing one quantity produces a different value, which makes IsCurrent false.
    /// </summary>
    internal static string ComputeFingerprint(Account account, PharmacyEncounter encounter, Func<int, PharmacyProductProfile?> lookup) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            account.Id, account.CustomerId, account.CustomerTaxId, account.CustomerName,
            encounter.MemberCode, encounter.EntityId, encounter.PrescriptionReference,
            encounter.Prescriber, encounter.DiagnosisCode, encounter.DiagnosisDate,
            encounter.SymptomsDate,
            Lines = account.Lines.Where(l => !l.IsRemoved).OrderBy(l => l.Id).Select(l =>
                new
                {
                    l.Id, l.ProductId, l.Quantity, l.UnitGrossPrice, l.UnitFactor,
                    l.DiscountPercent, l.VatRate, l.Total, l.ModifierSignature,
                    MedicalAct = lookup(l.ProductId)?.MedicalActCode,
                    Lot = encounter.DispensingLines.FirstOrDefault(d => d.LineId == l.Id)
                })
        })));

    /// <summary>
    /// The &amp;&amp; chain stops at the first false check. The last line, which has no null check,
    /// is reached only after the participation's code and amount have already matched.
    /// </summary>
    internal bool IsCurrent(Account account, Func<int, PharmacyProductProfile?> lookup) =>
        State == PharmacyAuthorizationState.Authorized &&
        Fingerprint == ComputeFingerprint(account, this, lookup) &&
        Allocation is not null &&
        account.Participation?.AuthorizationCode == ReservationCode &&
        account.Participation?.Amount == Allocation.Amount &&
        account.Participation.EntityId == EntityId;

    /// <summary>
    /// These states mean a remote operation has not settled. BeginSubmission refuses a new request
    /// while the stored encounter is in any of them.
    /// </summary>
    internal bool RequiresReconciliation =>
        State is PharmacyAuthorizationState.Unknown or
            PharmacyAuthorizationState.Submitting or PharmacyAuthorizationState.Cancelling;

    internal void SetEntity(int entityId, string entityName) { EntityId = entityId; EntityName = entityName; }

    internal void SetBeneficiary(string memberCode) => MemberCode = memberCode.Trim();

    /// <summary>
    /// A manual registration is no authorisation to reconcile: the encounter stays a draft that
    /// carries the allocation, under a "NoProvider|" identity so the dialog shows it as manual.
    /// </summary>
    internal void RecordManual(ParticipationAllocation allocation, string code)
    {
        State = PharmacyAuthorizationState.Draft; Allocation = allocation; ReservationCode = code;
        ProviderIdentity = "NoProvider|Manual"; Message = "Comparticipação manual registada."; VerifiedAt = DateTime.Now;
    }

    /// <summary>
    /// A test authorisation stays Authorized under its "Test|" identity, which the close check refuses;
    /// without a provider the approval is a local registration, kept as a draft like a manual one.
    /// </summary>
    internal void RecordLocalProvider(PharmacyAuthorizationResult result, string mode, string? username, string? authorizer, PharmacyPatientMatches match)
    {
        State = mode == "Test" ? PharmacyAuthorizationState.Authorized : PharmacyAuthorizationState.Draft;
        ProviderIdentity = $"{mode}|{username}"; SetEntity(result.Entity, result.EntityName);
        AccessCode = result.AccessCode; ReservationCode = result.ReservationCode; Message = result.Message;
        Username = username; Authorizer = authorizer; MemberStatus = match.MemberStatus; PatientIdentification = match.PatientIdentification; VerifiedAt = DateTime.Now;
    }

    internal void RecordAuthorization(PharmacyAuthorizationState state, string code, string? reservation, string? episode, string message,
        string username, string authorizer, string? memberStatus, string? patientIdentification)
    {
        State = state; ReservationCode = code; ReservationNumber = reservation ?? ""; AccessCode = episode ?? AccessCode; Message = message;
        Username = username; Authorizer = authorizer; MemberStatus = memberStatus; PatientIdentification = patientIdentification; VerifiedAt = DateTime.Now;
    }

    internal void RecordRejection(string reason, string code, string username, string authorizer, string credentialFingerprint)
    {
        State = PharmacyAuthorizationState.Rejected; Message = reason; ReservationCode = code;
        Username = username; Authorizer = authorizer; CredentialFingerprint = credentialFingerprint; VerifiedAt = DateTime.Now;
    }

    internal void RecordAllocation(ParticipationAllocation allocation) => Allocation = allocation;

    /// <summary>Drops every authorisation result; the prescription, dispensing and claim records stay.</summary>
    internal void ClearState()
    {
        State = PharmacyAuthorizationState.Draft; Allocation = null; LineAmounts = []; Fingerprint = ""; ProviderIdentity = "";
        ReservationCode = ""; ReservationNumber = ""; Message = ""; Username = null; Authorizer = null; VerifiedAt = null;
    }

    /// <summary>Takes back every value of a captured snapshot.</summary>
    internal void ReplaceWith(PharmacyEncounterGuard snapshot)
    {
        PharmacyEncounter captured = snapshot.Restore();
        foreach (var property in typeof(PharmacyEncounter).GetProperties().Where(p => p.CanWrite)) property.SetValue(this, property.GetValue(captured));
    }
}

/// <summary>
/// A snapshot of an encounter taken before a co-payment attempt, to roll it back on failure, and
/// the default per-line amounts of a manual co-payment.
/// </summary>
internal sealed class PharmacyEncounterGuard
{
    private readonly string _snapshot;
    private PharmacyEncounterGuard(string snapshot) => _snapshot = snapshot;

    internal static PharmacyEncounterGuard Capture(PharmacyEncounter encounter) => new(JsonSerializer.Serialize(encounter));

    /// <summary>A fresh copy each time, so one snapshot can be rolled back to more than once.</summary>
    internal PharmacyEncounter Restore() => JsonSerializer.Deserialize<PharmacyEncounter>(_snapshot)!;

    /// <summary>
    /// On choosing a manual entity: amounts already held for that entity are kept, otherwise every
    /// active line gets its default.
    /// </summary>
    internal static void RestoreOrPopulateManualDefaults(PharmacyEncounter encounter, ParticipationEntityProfile entity, IEnumerable<OrderLine> lines, Func<int, PharmacyProductProfile?> lookup, Func<Guid, decimal> participation) =>
        Fill(encounter, lines, encounter.EntityId == entity.EntityId, lookup, participation);

    /// <summary>Before registering: the encounter takes the entity, and each active line (only those) has an amount.</summary>
    internal static void EnsureManualAllocations(PharmacyEncounter encounter, ParticipationEntityProfile entity, IEnumerable<OrderLine> lines, Func<int, PharmacyProductProfile?> lookup, Func<Guid, decimal> participation)
    {
        bool sameEntity = encounter.EntityId == entity.EntityId;
        encounter.SetEntity(entity.EntityId, entity.EntityName);
        Fill(encounter, lines, sameEntity, lookup, participation);
    }

    /// <summary>
    /// A line's default is the amount the sale already co-pays on it or, failing that, the whole
    /// line for a medicine (a product with a pharmacy profile) and nothing for other articles.
    /// </summary>
    private static void Fill(PharmacyEncounter encounter, IEnumerable<OrderLine> lines, bool keep, Func<int, PharmacyProductProfile?> lookup, Func<Guid, decimal> participation) =>
        encounter.LineAmounts = lines.Where(line => !line.IsRemoved).ToDictionary(line => line.Id, line =>
            keep && encounter.LineAmounts.TryGetValue(line.Id, out decimal kept) ? kept
            : participation(line.Id) is > 0m and var current ? current
            : lookup(line.ProductId) is null ? 0m : line.Total);
}

/// <summary>
/// The pharmacy catalogue: medicine profiles from the company's local file and, from the ERP, the
/// products whose stock in the till's sub-unit is kept by lot.
/// </summary>
internal sealed class PharmacyProductRepository(ZenvitorErpConfiguration configuration)
{
    internal IReadOnlyList<PharmacyProductProfile> Profiles() => new PharmacyDataStore(configuration.CompanyId).Products();

    internal HashSet<int> ProductsWithTrackedLots()
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        using OdbcCommand command = new("SELECT DISTINCT PRODUTO_ID FROM PRODUTOS_LOTES WHERE SUB_UNIDADE_ID=? AND STOCK>0", connection);
        command.Parameters.AddWithValue("?", configuration.WarehouseId);
        using OdbcDataReader reader = command.ExecuteReader();
        HashSet<int> products = [];
        while (reader.Read()) products.Add(Convert.ToInt32(reader[0]));
        return products;
    }
}

internal sealed class PharmacyDataStore
{
    private readonly int _companyId;
    private readonly string _root;
    internal PharmacyDataStore(int companyId, string? root = null)
    {
        // Zero is accepted; only negative company ids are rejected.
        if (companyId < 0) throw new ArgumentOutOfRangeException(nameof(companyId));
        _companyId = companyId; _root = root ?? PharmacyPaths.Root;
    }
    private string FilePath(string name) => Path.Combine(_root, $"empresa-{_companyId}", name);
    /// <summary>
    /// Each call reads and scans the whole list. A missing file yields null.
    /// </summary>
    internal PharmacyProductProfile? Product(int id) => Read("farmacos.json", () => new List<PharmacyProductProfile>()).FirstOrDefault(p => p.ProductId == id);
    internal IReadOnlyList<PharmacyProductProfile> Products() => Read("farmacos.json", () => new List<PharmacyProductProfile>());
    /// <summary>
    /// Any profile with the same ProductId is removed first and the new one is appended, so saving
    /// moves the entry to the end.
    /// </summary>
    internal void SaveProduct(PharmacyProductProfile profile) => Update("farmacos.json", () => new List<PharmacyProductProfile>(), list => { list.RemoveAll(p => p.ProductId == profile.ProductId); list.Add(profile); return list; });
    /// <summary>
    /// A missing file returns a new encounter for that account, but nothing is written to disk.
    /// </summary>
    internal PharmacyEncounter Encounter(Guid id) => Read($"atendimentos/{id:N}.json", () => new PharmacyEncounter { AccountId = id });
    /// <summary>
    /// Overwrites the file with no state check, unlike the Begin methods.
    /// </summary>
    internal void SaveEncounter(PharmacyEncounter value) => Update($"atendimentos/{value.AccountId:N}.json", () => value, _ => value);
    /// <summary>
    /// Like SaveEncounter, but refuses to overwrite an ADV request still awaiting reconciliation,
    /// checked under the same lock. Returns what was saved.
    /// </summary>
    internal PharmacyEncounter SaveEncounterStrict(PharmacyEncounter value)
    {
        Update($"atendimentos/{value.AccountId:N}.json", () => value, current => current.RequiresReconciliation
            ? throw new InvalidOperationException("O resultado ADV deste atendimento é incerto. Reconcilie o pedido em F10.") : value);
        return value;
    }

    // Check and advance under the same shared lock. This prevents two Mini
    // clients sharing the installation from creating duplicate ADV requests.
    internal void BeginSubmission(PharmacyEncounter value) => Update($"atendimentos/{value.AccountId:N}.json", () => new PharmacyEncounter { AccountId = value.AccountId }, current =>
    {
        // A missing file counts as a fresh encounter and passes. A stored Authorized, InReview or
        // unresolved state blocks the write, while any other state is overwritten.
        if (current.RequiresReconciliation ||
            current.State is PharmacyAuthorizationState.Authorized or PharmacyAuthorizationState.InReview)
            throw new InvalidOperationException("Já existe um pedido ADV activo ou pendente de reconciliação para este atendimento.");
        return value;
    });

    internal void BeginClaimSubmission(PharmacyEncounter value) =>
        Update<PharmacyEncounter>($"atendimentos/{value.AccountId:N}.json", () => throw new InvalidOperationException("Dossier não encontrado."), current =>
        {
            if (current.ClaimOutcomeUnknown) throw new InvalidOperationException("Já existe uma operação de facturação ADV por reconciliar.");
            // The caller's copy must still match the stored closed state, fiscal number and claim
            // code, or it is treated as stale.
            if (current.ClosedAt is null || current.FiscalDocumentNumber != value.FiscalDocumentNumber || current.ClaimCode != value.ClaimCode)
                throw new InvalidOperationException("O dossier foi alterado. Volte a abri-lo.");
            // The note lists must be equal in the same order. The pending note must also not be
            // among those already submitted, ignoring case: with ["N1"] already stored, a pending
            // "n1" is rejected.
            if (!current.SubmittedNoteNumbers.SequenceEqual(value.SubmittedNoteNumbers) ||
                (!string.IsNullOrWhiteSpace(value.PendingNoteNumber) &&
                 current.SubmittedNoteNumbers.Contains(value.PendingNoteNumber, StringComparer.OrdinalIgnoreCase)))
                throw new InvalidOperationException("O registo das notas foi alterado ou a nota já foi submetida. Reabra o dossier.");
            return value;
        });
    /// <summary>
    /// Each file is read under its own lock, so the list is not one consistent snapshot. A missing
    /// folder returns an empty list. Encounters without VerifiedAt sort last.
    /// </summary>
    internal IReadOnlyList<PharmacyEncounter> Encounters() => Directory.Exists(FilePath("atendimentos")) ? Directory.EnumerateFiles(FilePath("atendimentos"), "*.json").Select(p => Read("atendimentos/" + Path.GetFileName(p), () => new PharmacyEncounter())).OrderByDescending(e => e.VerifiedAt).ToList() : [];

    private T Read<T>(string name, Func<T> fallback)
    {
        var path = FilePath(name);
        using var _ = Lock(path);
        // A file that holds JSON null is reported as invalid data rather than replaced by the
        // fallback.
        return !File.Exists(path) ? fallback() : JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? throw new InvalidDataException("Registo de farmácia inválido.");
    }
    /// <summary>
    /// The read, the update and the write happen under one lock. The result goes to a .tmp file and
    /// is then moved over the target, so readers never see a half-written file.
    /// </summary>
    private void Update<T>(string name, Func<T> fallback, Func<T, T> update)
    {
        var path = FilePath(name);
        using var _ = Lock(path);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(update(!File.Exists(path) ? fallback() : JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? throw new InvalidDataException("Registo de farmácia inválido.")), new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, overwrite: true);
    }
    /// <summary>
    /// Opening the .lock file with FileShare.None makes the lock exclusive. The method retries
    /// every 25 ms, and after 5 seconds the filter fails and the IOException propagates. Disposing
    /// the stream releases the lock, but the file itself stays on disk. The folder is created first
    /// so the first write for a new company works.
    /// </summary>
    private static IDisposable Lock(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(25); }
        }
    }
}

internal class PharmacyEditorForm : Form
{
    private new int LogicalToDeviceUnits(int value) => value * ControlDpi.Of(this) / 96;
    private readonly Label _descriptionHeader;
    /// <summary>
    /// Blocks re-entry while OnLayout resizes the header, since that resize triggers layout again.
    /// </summary>
    private bool _measuringDescription;
    protected readonly TableLayoutPanel Fields = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
    protected readonly FlowLayoutPanel Actions = new() { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), WrapContents = false };
    internal PharmacyEditorForm(string title, string description, int width = 780, int height = 640)
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Text = title; ClientSize = new Size(width, height); MinimumSize = new Size(600, 420);
        BindingContext = new BindingContext();
        ForeColor = Theme.Text;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10f);
        BackColor = Theme.Background; MaximizeBox = false; MinimizeBox = false;
        // Labels get 38% of the grid width and inputs get 62%.
        Fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        Fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        Panel content = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(14) };
        content.Controls.Add(Fields);
        _descriptionHeader = new Label
        {
            Name = "PharmacyEditorDescription",
            Text = description,
            Dock = DockStyle.Top,
            Height = 76,
            Padding = new Padding(22, 12, 22, 8),
            ForeColor = Theme.Text,
            Font = new Font("Segoe UI", 11f),
            AutoSize = false,
            AutoEllipsis = false,
            UseMnemonic = false
        };
        _descriptionHeader.TextChanged += (_, _) => PerformLayout();
        _descriptionHeader.FontChanged += (_, _) => PerformLayout();
        // The Fill panel is added first because WinForms docks later-added controls first. The
        // header and the action bar claim their edges, and the content takes the rest.
        Controls.Add(content); Controls.Add(Actions); Controls.Add(_descriptionHeader);
        // Added first to a right-to-left flow, this button sits at the far right. As CancelButton
        // it also responds to Esc.
        Button cancel = ActionButton("Voltar", () => { DialogResult = DialogResult.Cancel; Close(); }, false);
        CancelButton = cancel;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Layout can run from the constructor before the header exists, and also while the flag is
        // set, so both cases return early.
        if (_measuringDescription || _descriptionHeader is null || _descriptionHeader.Width <= 0) return;
        try
        {
            _measuringDescription = true;
            Size preferred = _descriptionHeader.GetPreferredSize(new Size(_descriptionHeader.Width, int.MaxValue));
            // The header keeps a minimum of 76 logical pixels and otherwise fits the wrapped text
            // plus 2. At 144 DPI the minimum is 114 px, and a preferred height of 130 gives 133.
            var height = Math.Max(LogicalToDeviceUnits(76), preferred.Height + LogicalToDeviceUnits(2));
            if (_descriptionHeader.Height != height) _descriptionHeader.Height = height;
        }
        finally { _measuringDescription = false; }
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // Scaled units change with DPI (WM_DPICHANGED), so the header is measured again. Watched
        // here because Mono lacks DpiChangedEventArgs, so an OnDpiChanged override fails to load.
        if (m.Msg == 0x02E0) PerformLayout();
    }
    /// <summary>
    /// Each call appends a row with a fixed height, puts the label in column 0 and the input in
    /// column 1, and returns the input for further setup.
    /// </summary>
    internal T Field<T>(string label, T input, int rowHeight = 48) where T : Control
    {
        var row = Fields.RowCount++;
        Fields.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
        var text = new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Muted };
        input.Dock = DockStyle.Fill; input.Margin = new Padding(4, 8, 4, 8); input.Font = Font; Fields.Controls.Add(text, 0, row); Fields.Controls.Add(input, 1, row); return input;
    }
    internal TextBox TextField(string label, string value = "", bool secret = false) => Field(label, new TextBox { Text = value, UseSystemPasswordChar = secret });
    internal Button ActionButton(string title, Action action, bool accent = false)
    {
        var button = new Button { Text = title, AutoSize = true, MinimumSize = new Size(114, 40), FlatStyle = FlatStyle.Flat, BackColor = accent ? Theme.Brand : Theme.Surface, ForeColor = accent ? Color.White : Theme.Text, Cursor = Cursors.Hand };
        // Exceptions from the action are shown as a warning and do not propagate, so the dialog
        // stays open.
        button.Click += (_, _) => { try { action(); } catch (Exception e) { Warn(e.Message); } };
        Actions.Controls.Add(button); return button;
    }
    /// <summary>
    /// The form's title is used as the message caption.
    /// </summary>
    internal void Warn(string text) => PosMessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
