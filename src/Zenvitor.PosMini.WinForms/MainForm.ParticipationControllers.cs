/*
 * Supplies order-line arithmetic helpers and two controllers that the pharmacy editor forms wire
 * their controls into. One edits a participation entity profile on a detached copy and then
 * updates the station's allowed-entity list. The other applies a participation to the current
 * sale, either as a manual amount or through an ADV authorization request. Both reach shared state
 * through the owning form's stores and sale. The authorization path records the encounter as
 * submitting before any network call and stores the outcome afterwards, so an interrupted request
 * is left marked as unknown instead of vanishing.
 */
using System.Globalization;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosFarmacia.Adv;
using ParticipationEntityProfile = Zenvitor.PosMini.Core.ParticipationEntityProfile;
using ParticipationStationConfiguration = Zenvitor.PosMini.Core.ParticipationStationConfiguration;

namespace Zenvitor.PosMini.WinForms;

internal sealed partial class MainForm : Form
{
    private static int ProductIdOf(PharmacyProductProfile profile) => profile.ProductId;

    private static bool IsActiveLine(OrderLine line) => !line.IsRemoved;

    private static bool HasText(string value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Clamps a negative quantity to zero, so -2 becomes 0, whereas LineQuantity returns it
    /// unchanged.
    /// </summary>
    private static decimal NonNegativeQuantity(OrderLine line) => Math.Max(0m, line.Quantity);

    private static decimal LineQuantity(OrderLine line) => line.Quantity;

    /// <summary>
    /// Only quantity times unit price goes through Money.Round; the modifiers total is added as it
    /// stands.
    /// </summary>
    private static decimal GrossTotal(OrderLine line) =>
        Money.Round(line.Quantity * line.UnitGrossPrice) + line.ModifiersTotal;

    /// <summary>
    /// The percentage is applied before rounding, so 3 × 10.00 at 15 percent gives 4.5 before
    /// Money.Round.
    /// </summary>
    private static decimal DiscountTotal(OrderLine line) =>
        Money.Round(line.Quantity * line.UnitGrossPrice * line.DiscountPercent / 100m);

    /// <summary>
    /// Sums VatIncluded over the base total at the line's rate and over each modifier's total for
    /// the line quantity at that modifier's own rate, so modifiers with a different VAT rate are
    /// handled separately.
    /// </summary>
    private static decimal LineVat(OrderLine line) =>
        VatIncluded(line.BaseTotal, line.VatRate) +
        line.Modifiers.Sum(modifier => VatIncluded(modifier.TotalFor(line.Quantity), modifier.VatRate));

    private sealed class SelectedProductLines
    {
        /// <summary>
        /// Starts null and must be assigned before Matches is called.
        /// </summary>
        public Product selected = null!;

        /// <summary>
        /// Removed lines never match, even when their product id equals the selected product's.
        /// </summary>
        internal bool Matches(OrderLine line) => !line.IsRemoved && line.ProductId == selected.Id;
    }

    /// <summary>
    /// All fields start unset and must be assigned before any method runs; Save requires a loaded
    /// profile.
    /// </summary>
    private sealed class ParticipationEntityEditor
    {
        /// <summary>
        /// Detached copy of the profile being edited, or null when nothing is selected.
        /// </summary>
        public ParticipationEntityProfile? current;
        public TextBox identity = null!;
        public CheckBox active = null!;
        public CheckBox api = null!;
        public CheckBox allowed = null!;
        public MainForm owner = null!;
        public TextBox payer = null!;
        public ComboBox document = null!;
        public List<SalesDocumentType> documents = null!;
        public ComboBox list = null!;
        public PharmacyEditorForm form = null!;
        public List<ParticipationEntityProfile> profiles = null!;

        internal void Load(ParticipationEntityProfile? profile)
        {
            // Copying means the changes made in Save touch only this copy, not the instance held
            // in profiles or shown in the list.
            current = profile is null
                ? null
                : new ParticipationEntityProfile
                {
                    EntityId = profile.EntityId,
                    EntityName = profile.EntityName,
                    EntityTaxId = profile.EntityTaxId,
                    Enabled = profile.Enabled,
                    UsesApi = profile.UsesApi,
                    ProviderType = profile.ProviderType,
                    ExternalCode = profile.ExternalCode,
                    AssociatedDocumentTypeId = profile.AssociatedDocumentTypeId
                };
            identity.Text = profile is null ? "Seleccione uma entidade Zenvitor" : profile.EntityName + " · NIF " + profile.EntityTaxId;
            // With no profile the checkboxes default to enabled and API, and allowed stays
            // unchecked.
            active.Checked = profile?.Enabled ?? true;
            api.Checked = profile?.UsesApi ?? true;
            // The allowed state comes from the station configuration, not the profile, and is
            // re-read from the store on every load.
            allowed.Checked = profile is not null && owner._participationStore.ReadStation().Allows(profile.EntityId);
            payer.Text = profile?.ExternalCode ?? "";
            // Falls back to the first document type when the profile has none or its id is not in
            // documents; an empty list leaves no selection, which Save rejects.
            document.SelectedItem = documents.FirstOrDefault(candidate => candidate.Id == profile?.AssociatedDocumentTypeId)
                ?? documents.FirstOrDefault();
        }

        internal void OnListSelectionChanged(object? sender, EventArgs args) =>
            Load(list.SelectedItem as ParticipationEntityProfile);

        internal void SelectCustomer()
        {
            using var dialog = new CustomerSelectionDialog(owner._customers);
            if (dialog.ShowDialog(form) != DialogResult.OK || dialog.SelectedCustomer is not ErpCustomer customer) return;
            // An already configured entity is reused so its saved settings reload; otherwise a new
            // profile starts enabled and API-based, with no external code or document.
            var profile = profiles.FirstOrDefault(candidate => candidate.EntityId == customer.Id)
                ?? new ParticipationEntityProfile
                {
                    EntityId = customer.Id,
                    EntityName = customer.Name,
                    EntityTaxId = customer.TaxId,
                    Enabled = true,
                    UsesApi = true,
                    ProviderType = ParticipationProviderType.GenericRest
                };
            Load(profile);
        }

        internal void Save()
        {
            if (current is null) throw new InvalidOperationException("Seleccione uma entidade no Zenvitor.");
            if (document.SelectedItem is not SalesDocumentType selectedDocument)
                throw new InvalidOperationException("Não existe documento de conta corrente autorizado no perfil.");
            current.Enabled = active.Checked;
            current.UsesApi = api.Checked;
            // The provider type always follows the API checkbox, so UsesApi and ProviderType agree
            // after saving.
            current.ProviderType = api.Checked ? ParticipationProviderType.GenericRest : ParticipationProviderType.Manual;
            current.ExternalCode = payer.Text.Trim();
            current.AssociatedDocumentTypeId = selectedDocument.Id;
            // Validation runs before anything is stored, so an invalid profile leaves both the
            // entity and the station untouched.
            current.Validate();
            owner._participationStore.SaveEntity(current);
            // The station is read again after the entity is saved, then rewritten with this entity
            // added to or removed from its allowed ids.
            ParticipationStationConfiguration station = owner._participationStore.ReadStation();
            if (allowed.Checked) station.AllowedEntityIds.Add(current.EntityId);
            else station.AllowedEntityIds.Remove(current.EntityId);
            owner._participationStore.SaveStation(station);
            form.DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// Controller for the participation dialog; busy marks an authorization in progress and blocks
    /// closing, repeat applying and removal.
    /// </summary>
    private sealed class ParticipationDialogController
    {
        public Account account = null!;
        public PharmacyEncounter encounter = null!;
        public ComboBox entity = null!;
        public NumericUpDown amount = null!;
        public Label status = null!;
        public bool busy;
        public MainForm owner = null!;
        public Button apply = null!;
        public PharmacyEditorForm form = null!;
        public TextBox member = null!;

        internal bool IsCurrentEntity(ParticipationEntityProfile profile) =>
            profile.EntityId == (account.Participation?.EntityId ?? encounter.EntityId);

        internal void OnEntityChanged(object? sender, EventArgs args) => UpdateMode();

        internal void UpdateMode()
        {
            // With no selected profile the mode counts as manual, so the amount field stays
            // editable.
            var usesApi = (entity.SelectedItem as ParticipationEntityProfile)?.UsesApi ?? false;
            amount.Enabled = !usesApi;
            status.Text = usesApi
                ? "ADV / API · o montante é determinado pela resposta de elegibilidade"
                : "Manual · valor assumido pela entidade";
        }

        internal void OnFormClosing(object? sender, FormClosingEventArgs args)
        {
            // Keeps the dialog open while a request runs, so its controls stay valid until the
            // handler finishes.
            if (busy) args.Cancel = true;
        }

        internal async void OnApplyClick(object? sender, EventArgs args)
        {
            if (busy) return;
            var submitted = false;
            try
            {
                var profile = entity.SelectedItem as ParticipationEntityProfile
                    ?? throw new InvalidOperationException("Configure e autorize as entidades deste posto em Configuração ADV → Entidades ERP.");
                // Reloads the stored encounter so the duplicate check sees the latest saved state,
                // not the field's earlier value.
                encounter = owner._pharmacyData.Encounter(account.Id);
                // Blocks a second request while one is authorized, under review or awaiting
                // reconciliation.
                if (encounter.RequiresReconciliation ||
                    encounter.State is PharmacyAuthorizationState.Authorized or PharmacyAuthorizationState.InReview)
                    throw new InvalidOperationException("Já existe um pedido ADV para este atendimento. Consulte ou cancele em F10 antes de criar outro.");

                busy = true;
                apply.Enabled = false;
                form.UseWaitCursor = true;
                entity.Enabled = false;
                member.Enabled = false;
                encounter.MemberCode = member.Text.Trim();
                encounter.EntityId = profile.EntityId;
                encounter.EntityName = profile.EntityName;

                // Manual entities skip the remote request. The allocation comes from the local
                // participation service, and the encounter is reset to Draft with no allocation or
                // line amounts, so no earlier API result lingers.
                if (!profile.UsesApi)
                {
                    var manualAllocation = await owner._participationService.AuthorizeAsync(account, profile, amount.Value, encounter.MemberCode, CancellationToken.None);
                    encounter.State = PharmacyAuthorizationState.Draft;
                    encounter.Allocation = null;
                    encounter.LineAmounts.Clear();
                    owner._sale.SetParticipation(manualAllocation);
                    owner._pharmacyData.SaveEncounter(encounter);
                    // busy is cleared before DialogResult is set, because OnFormClosing would
                    // otherwise cancel the close.
                    busy = false;
                    form.DialogResult = DialogResult.OK;
                    return;
                }

                // Configuration, dispensing data and request are all validated before the
                // encounter is marked as submitting. A failure here leaves submitted false, and
                // the encounter is not saved.
                var configuration = owner._advConfiguration.Read();
                configuration.Validate();
                owner.ValidateDispensing(account, encounter);
                var request = owner.BuildAdvRequest(account, encounter, profile, configuration);
                request.Validate();
                encounter.Request = request;
                encounter.State = PharmacyAuthorizationState.Submitting;
                encounter.ProviderIdentity = ProviderIdentity(configuration);
                encounter.Fingerprint = PharmacyEncounter.ComputeFingerprint(account, encounter, owner.PharmacyProductLookup);
                encounter.Message = "Pedido enviado; resultado ainda não confirmado.";
                encounter.VerifiedAt = DateTime.Now;
                // Persisting the Submitting state before the network call is what lets the catch
                // block mark an interrupted request as Unknown.
                owner._pharmacyData.BeginSubmission(encounter);
                submitted = true;

                using (var client = new AdvApiClient(configuration, null))
                {
                    // Numbers the active lines from 1 in account order, so lines A (removed), B
                    // and C give "1"→B and "2"→C. Response lines are matched back to line ids
                    // through these sequence strings.
                    var map = account.Lines
                        .Where(line => !line.IsRemoved)
                        .Select((line, index) => (line.Id, Sequence: (index + 1).ToString(CultureInfo.InvariantCulture)))
                        .ToDictionary(item => item.Sequence, item => item.Id);
                    var result = await new AdvParticipationService(client).AuthorizeAsync(account, profile, request, map, CancellationToken.None);

                    encounter.ReservationCode = result.Response.Code;
                    encounter.PortalUrl = result.Response.AdvPortalLink ?? "";
                    encounter.VerifiedAt = DateTime.Now;
                    encounter.Allocation = result.Allocation;
                    encounter.Message = string.Join("\n", result.Response.Messages
                        .Concat(result.Response.Lines.SelectMany(line => line.Messages))
                        .Select(message => message.Code + ": " + message.Description));
                    // An allocation means Authorized; without one, a pending response means
                    // InReview and anything else means Rejected.
                    encounter.State = result.Allocation is not null
                        ? PharmacyAuthorizationState.Authorized
                        : result.Response.Pending
                            ? PharmacyAuthorizationState.InReview
                            : PharmacyAuthorizationState.Rejected;
                    // Per-line approved amounts are stored only when authorized, keyed by line id;
                    // a missing approved amount counts as 0.
                    encounter.LineAmounts = result.Allocation is null
                        ? new Dictionary<Guid, decimal>()
                        : result.Response.Lines.ToDictionary(
                            line => map[line.Sequence],
                            line => Money.Round(line.ApprovedAmount?.Value ?? 0m));
                    owner._pharmacyData.SaveEncounter(encounter);

                    // Only a Production authorization reaches the sale. In Test, or without an
                    // allocation, the sale's participation is cleared and the dialog stays open
                    // with a warning.
                    var applied = encounter.Allocation is not null && configuration.Environment == AdvEnvironment.Production;
                    owner._sale.SetParticipation(applied ? encounter.Allocation : null);
                    status.Text = configuration.Environment == AdvEnvironment.Test && encounter.Allocation is not null
                        ? "Autorizado em TESTES · não aplicado ao pagamento real"
                        : PharmacyStatus(encounter);
                    if (applied)
                    {
                        busy = false;
                        form.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        form.Warn(status.Text + "\n" + encounter.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                // Only a request still stored as Submitting is changed to Unknown, even when the
                // response had already changed it in memory; once a result has been saved, the
                // stored state is kept.
                if (submitted && owner._pharmacyData.Encounter(account.Id).State == PharmacyAuthorizationState.Submitting)
                {
                    encounter.State = PharmacyAuthorizationState.Unknown;
                    encounter.Message = "Resultado não confirmado. Consulte a ADV usando a referência do atendimento antes de repetir.";
                    owner._pharmacyData.SaveEncounter(encounter);
                }
                form.Warn(exception.Message);
            }
            finally
            {
                busy = false;
                // The form may have been disposed by the time the awaited work ends, so controls
                // are touched only while it exists.
                if (!form.IsDisposed)
                {
                    apply.Enabled = true;
                    form.UseWaitCursor = false;
                    entity.Enabled = true;
                    member.Enabled = true;
                }
            }
        }

        internal void RemoveParticipation()
        {
            if (busy) return;
            // Reads the stored encounter so the check reflects the latest saved request.
            var current = owner._pharmacyData.Encounter(account.Id);
            // An active or unreconciled request must be cancelled first; otherwise only the sale's
            // participation is cleared, and the encounter record is left as it is.
            if (current.RequiresReconciliation ||
                current.State is PharmacyAuthorizationState.Authorized or PharmacyAuthorizationState.InReview)
                throw new InvalidOperationException("Cancele primeiro o pedido ADV em F10.");
            owner._sale.SetParticipation(null);
            form.DialogResult = DialogResult.OK;
        }
    }
}
