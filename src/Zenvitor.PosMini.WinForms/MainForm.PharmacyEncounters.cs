/*
 * Configures insurer co-payment entities, checks a pharmacy sale before it closes, and manages ADV
 * authorizations and their reconciliation, all as partial members of the till's main window. The
 * entity editor loads the stored profiles, binds them to a picker and writes edited copies back
 * through the participation store. The close check, request builder and details dialog all work on
 * one PharmacyEncounter per account, read from and saved to the pharmacy data store. The provider
 * identity string is written with an authorization and compared again before closing or
 * cancelling, so both need the same ADV configuration. The cancel and reconcile paths each persist
 * the encounter and remove the sale's participation.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosFarmacia.Adv;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zenvitor.PosMini.WinForms;

internal sealed partial class MainForm : Form
{
    private void OpenPharmacyEntitySettings()
    {
        // Either managing the catalog or holding the article "edit" permission is enough to open
        // the editor.
        if (!_user.CanManageCatalog && !_permissions.AllowsArticle("edit")) throw new InvalidOperationException("O perfil não permite configurar entidades.");
        using var form = new PharmacyEditorForm("Entidades de comparticipação", "Associe cada seguradora a uma entidade real do Zenvitor, ao código ADV e ao documento de conta corrente autorizado.", 820, 600);
        // Materialised as a List so that partners picked in the lookup can be appended and the
        // combo rebound.
        var profiles = _participationStore.ReadEntities().ToList();
        var list = form.Field("Entidade configurada", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DataSource = profiles, DisplayMember = nameof(ParticipationEntityProfile.EntityName) });
        var identity = form.Field("Cliente / entidade no Zenvitor", new TextBox { ReadOnly = true });
        var active = form.Field("Estado", new CheckBox { Text = "Entidade activa" });
        var allowed = form.Field("Posto actual", new CheckBox { Text = "Permitir comparticipação neste posto" });
        var api = form.Field("Método", new CheckBox { Text = "Elegibilidade através da API ADV" });
        TextBox payer = form.TextField("Código da seguradora (PayerCode)", "");
        form.Field("Códigos publicados pela ADV", new Label { Text = string.Join(" · ", AdvReferenceValues.Payers.Select(p => p.Key + " " + p.Value)), AutoEllipsis = true }, 72);
        // Only current-account document types that need no settlement are offered, so a saved
        // profile can only point to one of these.
        var documents = _sale.SalesDocumentTypes.Where(d => d.IsCurrentAccount && !d.RequiresSettlement).ToList();
        var document = form.Field("Documento da entidade", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DataSource = documents, DisplayMember = nameof(SalesDocumentType.DisplayName) });
        ParticipationEntityProfile? current = null;
        // The handler is attached before the first ShowProfile call, so the form opens with the first
        // profile's values already filled in.
        list.SelectedIndexChanged += (_, _) => ShowProfile(list.SelectedItem as ParticipationEntityProfile);
        ShowProfile(list.SelectedItem as ParticipationEntityProfile);
        // A null profile resets the form: blank payer code, active ticked, counter and API
        // unticked, no document. The Zenvitor identity is shown only when a third-party id exists
        // and the user's company is the configured company.
        void ShowProfile(ParticipationEntityProfile? entity) { current = entity; payer.Text = entity?.ExternalCode ?? ""; active.Checked = entity?.Enabled ?? true; identity.Text = entity?.EntityId is > 0 && _user.CompanyId == _configuration.CompanyId ? $"{entity.ZenvitorPartnerCode} · {entity.ZenvitorThirdPartyName}" : ""; allowed.Checked = entity?.IsAllowedAtCounter ?? false; api.Checked = entity?.UsesApi ?? false; document.SelectedItem = documents.FirstOrDefault(d => d.Id == entity?.AssociatedDocumentTypeId); }
        // A picked partner is matched to an existing profile by third-party id or by payer code.
        // If none matches, a new profile is appended and the DataSource is reset to null and back,
        // because a plain List raises no change events and the combo would not show the new item.
        // If one matches, that profile is selected, and ShowProfile then fills the payer box from the
        // stored code.
        form.ActionButton("Escolher no Zenvitor", () => { using var browser = new ZenvitorPartnerLookupForm(_configuration, _user, useOnlyPartnerEntities: true); if (browser.ShowDialog(form) == DialogResult.OK && browser.SelectedPartner is PartnerLookupRow partner) { payer.Text = partner.PosCode ?? ""; string label = $"{partner.PosCode} · {partner.Description}"; int matchIndex = profiles.FindIndex(p => p.EntityId == partner.ThirdPartyId || string.Equals(p.ExternalCode, partner.PosCode, StringComparison.OrdinalIgnoreCase)); if (matchIndex < 0) { profiles.Add(new ParticipationEntityProfile { PolicyCode = "CRIAR-" + partner.ThirdPartyId, EntityName = label, ProviderId = "ENT0", AttributionMode = ParticipationAttributionMode.ProductPercentage, ExternalCode = partner.PosCode, EntityId = partner.ThirdPartyId, ZenvitorPartnerCode = partner.PosCode, ZenvitorThirdPartyName = partner.Description }); list.DataSource = null; list.DataSource = profiles; list.SelectedItem = profiles[^1]; } else { list.SelectedIndex = matchIndex; list.Refresh(); } } }, accent: false);
        // Checks run in order: a 9-digit payer code, then that code in the published ADV payer
        // table, then a document, then a Zenvitor identity from the current profile. Every profile
        // that is the current one, or shares its third-party id or payer code, is rewritten
        // through Set, so duplicates end up with the same settings before the whole list is saved.
        // The picker is then bound to the saved copies, so picking an entity again shows what was
        // saved.
        form.ActionButton("Guardar entidade", () => { if (payer.Text.Trim().Length != 9 || !payer.Text.Trim().All(char.IsDigit)) throw new InvalidOperationException("Indique o código de 9 dígitos atribuído pela ADV à seguradora."); if (!AdvReferenceValues.Payers.ContainsKey(payer.Text.Trim())) throw new InvalidOperationException("O PayerCode não consta da tabela de seguradoras publicada pela ADV."); if (document.SelectedItem is not SalesDocumentType d) throw new InvalidOperationException("Seleccione o documento de conta corrente autorizado no ERP."); int? identityId = current?.EntityId is > 0 && _user.CompanyId == _configuration.CompanyId ? current.EntityId : null; if (!identityId.HasValue) throw new InvalidOperationException("Seleccione o cliente/entidade de conta corrente do Zenvitor antes de guardar."); profiles = profiles.Select(p => p == current || p.EntityId == identityId || string.Equals(p.ExternalCode, payer.Text.Trim(), StringComparison.OrdinalIgnoreCase) ? Set(p, identityId.Value, d.Id) : p).ToList(); _participationStore.SaveEntities(profiles); int index = list.SelectedIndex; list.DataSource = null; list.DataSource = profiles; list.SelectedIndex = index; RefreshAll(); }, accent: true);
        // The main window is refreshed after the dialog closes, even when nothing was saved.
        form.ShowDialog(this); RefreshAll();
        // Returns a changed copy through a record `with`; rows matching neither the id nor the
        // payer code come back unchanged. Ticking the API box selects the AdvCoverageContract
        // mode; otherwise ProductPercentage is used. Zenvitor code and name are always taken from
        // the current profile.
        ParticipationEntityProfile Set(ParticipationEntityProfile p, int entityId, int documentTypeId) => p.EntityId == entityId || string.Equals(p.ExternalCode, payer.Text.Trim(), StringComparison.OrdinalIgnoreCase) ? p with { ExternalCode = payer.Text.Trim(), EntityId = entityId, ZenvitorPartnerCode = current?.ZenvitorPartnerCode, ZenvitorThirdPartyName = current?.ZenvitorThirdPartyName, Enabled = active.Checked, AttributionMode = api.Checked ? ParticipationAttributionMode.AdvCoverageContract : ParticipationAttributionMode.ProductPercentage, UsesApi = api.Checked, IsAllowedAtCounter = allowed.Checked, AssociatedDocumentTypeId = documentTypeId } : p;
    }

    /// <summary>
    /// Either returns true or throws with a message for the operator; it never returns false.
    /// Dispensing and lot checks apply to every sale, and the authorization checks only to sales
    /// holding an active authorization.
    /// </summary>
    private bool ValidatePharmacyClose()
    {
        Account account = _sale.CurrentAccount ?? throw new InvalidOperationException("Não existe atendimento activo.");
        PharmacyEncounter encounter = _pharmacyData.Encounter(account.Id);
        ValidateDispensing(account, encounter);
        var lotProducts = _pharmacyCatalog.ProductsWithTrackedLots();
        // Any non-removed line whose product has tracked lots blocks closing here, whatever the
        // authorization state.
        if (account.Lines.Any(l => !l.IsRemoved && lotProducts.Contains(l.ProductId))) throw new InvalidOperationException("Este atendimento contém artigos com lote rastreável no stock. A emissão por lote deve ser concluída no Zenvitor ERP: o motor de venda herdado ainda movimenta stock sem identificar o lote. Para artigos sem lote, o POS usa LOTE-PADRAO sem validade.");
        if (encounter.RequiresReconciliation) throw new InvalidOperationException("O resultado ADV é incerto. Reconcilie o pedido em F10 antes de finalizar.");
        // Other states, such as Cancelled or no request at all, skip these checks, so the sale
        // closes without co-payment.
        if (encounter.State is PharmacyAuthorizationState.Authorized or PharmacyAuthorizationState.InReview)
        {
            if (encounter.State == PharmacyAuthorizationState.InReview) throw new InvalidOperationException("O pedido está em análise. Cancele-o na ADV antes de finalizar sem comparticipação.");
            AdvConfiguration advConfiguration = _advConfiguration.Read();
            // A stored identity starting with "Test|" is refused even when the current
            // configuration is not Homologation.
            if (advConfiguration.Environment == AdvEnvironment.Test || encounter.ProviderIdentity.StartsWith("Test|", StringComparison.Ordinal)) throw new InvalidOperationException("A autorização de homologação não pode liquidar uma venda real. Cancele o pedido de teste antes de continuar.");
            // The identity must match the one rebuilt from today's configuration; changing
            // environment, provider or local code after authorizing forces a new request.
            if (!encounter.IsCurrent(account, PharmacyProductLookup) || encounter.ProviderIdentity != ProviderIdentity(advConfiguration)) throw new InvalidOperationException("O atendimento mudou desde a autorização ADV. Cancele a anterior em F10 e volte a autorizar em F5.");
            // A null VerifiedAt also fails this test. A check made at 23:50 fails if the sale
            // closes at 00:05 the next day.
            if (encounter.VerifiedAt?.Date != DateTime.Today) throw new InvalidOperationException("A elegibilidade corresponde a outro dia de atendimento. Cancele e autorize novamente.");
        }
        return true;
    }


    /// <summary>
    /// When PharmacyProductLookup is null, no line counts as prescription-only, so only the expiry
    /// rule still applies.
    /// </summary>
    private void ValidateDispensing(Account account, PharmacyEncounter e)
    {
        if (account.Lines.Any(l => !l.IsRemoved && PharmacyProductLookup?.Invoke(l.ProductId)?.RequiresPrescription == true) && (string.IsNullOrWhiteSpace(e.PrescriptionReference) || string.IsNullOrWhiteSpace(e.Prescriber)))
            throw new InvalidOperationException("Existem medicamentos sujeitos a receita. Registe a receita e o prescritor em F4.");
        // Only dispensing lines tied to a non-removed account line are checked, and dates are
        // compared without times. A batch expiring today passes; one that expired yesterday
        // blocks.
        if (e.DispensingLines.Any(d => account.Lines.Any(l => !l.IsRemoved && l.Id == d.LineId) && d.Expiry.HasValue && d.Expiry.Value.Date < DateTime.Today))
            throw new InvalidOperationException("Um lote registado está fora de validade. Corrija a dispensa antes de finalizar.");
    }

    /// <summary>
    /// Joins environment, provider and local code with "|". Changing any one of them gives a
    /// different string, which is how stale authorizations are spotted.
    /// </summary>
    private static string ProviderIdentity(AdvConfiguration c) => $"{c.Environment}|{c.ProviderId}|{c.LocalCode}";

    private AdvReservationRequest BuildAdvRequest(Account account, PharmacyEncounter e, ParticipationEntityProfile entity, AdvConfiguration c)
    {
        // A customer id of zero or less means no identified ERP customer, so no request is built.
        if (account.CustomerId <= 0) throw new InvalidOperationException("Seleccione um cliente ERP identificado para pedir elegibilidade.");
        // Dates are written as invariant yyyy-MM-dd, and a missing diagnosis or symptoms date
        // becomes null. The provider reference ties the request to this company and account.
        var request = new AdvReservationRequest { PayerCode = entity.ExternalCode, MemberCode = e.MemberCode, LocalCode = c.LocalCode, ProviderReference = $"FARM-{_configuration.CompanyId}-{account.Id:N}", UserName = _user.LoginName, ClaimDiagnosisList = new List<AdvDiagnosis> { new AdvDiagnosis { DiagnosisCode = e.DiagnosisCode, DiagnosisDate = e.DiagnosisDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), SymptomsDate = e.SymptomsDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) } } };
        string today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        foreach (OrderLine line in account.Lines.Where(l => !l.IsRemoved))
        {
            // A product without a medical act code throws and aborts the whole request; no partial
            // request is returned.
            string medicalAct = PharmacyProductLookup?.Invoke(line.ProductId)?.MedicalActCode ?? "";
            if (string.IsNullOrWhiteSpace(medicalAct)) throw new InvalidOperationException("Configure o código de acto contratado ADV na ficha de " + line.Description + ". Não é atribuído automaticamente.");
            // Sequence numbers start at 1 and follow the count already added, so three lines
            // become "1", "2", "3". Each line asks for its own quantity and total for today only,
            // and a blank prescriber sends no doctor code.
            request.ClaimLineList.Add(new AdvRequestLine { Sequence = (request.ClaimLineList.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), MedicalActCode = medicalAct, RequestedUnits = line.Quantity, RequestedAmount = new AdvAmount(line.Total, "AOA"), StartDate = today, EndDate = today, IvaPercentage = line.VatRate, DoctorCode = string.IsNullOrWhiteSpace(e.Prescriber) ? null : e.Prescriber });
        }
        return request;
    }

    private void ShowEncounterDetails(PharmacyEncounter e, Account? account)
    {
        using var form = new PharmacyEditorForm("Dossier de comparticipação", "Consulta do pedido ADV e da transferência de responsabilidade no Zenvitor.", 900, 680);
        form.Field("Estado", new Label { Text = PharmacyStatus(e), TextAlign = ContentAlignment.MiddleLeft });
        form.Field("Entidade", new Label { Text = e.EntityName, TextAlign = ContentAlignment.MiddleLeft });
        form.Field("Referência do atendimento", new TextBox { Text = e.Request?.ProviderReference ?? e.AccountId.ToString(), ReadOnly = true });
        form.Field("Código ADV", new TextBox { Text = e.ReservationCode, ReadOnly = true });
        form.Field("Montante autorizado", new Label { Text = $"{e.Allocation?.Amount ?? 0m:N2} Kz", TextAlign = ContentAlignment.MiddleLeft });
        form.Field("Verificado em", new Label { Text = $"{e.VerifiedAt:dd/MM/yyyy HH:mm:ss}", TextAlign = ContentAlignment.MiddleLeft });
        form.Field("Documento fiscal", new TextBox { Text = e.FiscalDocumentNumber, ReadOnly = true });
        form.Field("Conta corrente / transferência", new TextBox { Text = e.Allocation?.ErpDocumentNumber + " / " + e.Allocation?.CreditNoteDocumentNumber, ReadOnly = true });
        form.Field("Facturação ADV", new Label { Text = e.ClaimStatus, TextAlign = ContentAlignment.MiddleLeft });
        form.Field("Resposta / reconciliação", new TextBox { Text = (e.Message + "\r\n" + e.ReconciliationNote), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical }, 100);
        var reason = form.Field("Motivo do cancelamento", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DataSource = AdvReferenceValues.CancellationReasons.ToList(), DisplayMember = nameof(KeyValuePair<string, string>.Value) });
        // Set while a cancellation awaits the API; closing the form is refused until it is
        // cleared.
        bool busy = false;
        form.FormClosing += (_, args) => { if (busy) args.Cancel = true; };
        // The button gets an empty action; the cancellation runs in the async Click handler
        // attached below, so it can await the API call.
        var cancel = form.ActionButton("Cancelar ADV", () => { }, accent: false);
        // Cancelling is offered only for an open encounter with a reservation code that is
        // Authorized or InReview.
        cancel.Enabled = !e.ClosedAt.HasValue && !string.IsNullOrWhiteSpace(e.ReservationCode) && e.State is PharmacyAuthorizationState.Authorized or PharmacyAuthorizationState.InReview;
        cancel.Click += async (_, _) =>
        {
            if (busy || !cancel.Enabled) return;
            try
            {
                var latest = _advConfiguration.Read();
                // The current configuration is re-read and must give the identity stored with the
                // encounter, so the cancellation goes to the same environment, provider and place.
                if (ProviderIdentity(latest) != e.ProviderIdentity) throw new InvalidOperationException("Seleccione o mesmo ambiente, prestador e local do pedido original.");
                var request = new AdvCancellationRequest { PayerCode = e.Request!.PayerCode, MemberCode = e.Request.MemberCode, LocalCode = e.Request.LocalCode, ClaimCode = e.ReservationCode, ProviderReference = e.Request.ProviderReference, UserName = _user.LoginName, CancellationReasonCode = ((KeyValuePair<string, string>)reason.SelectedItem!).Key };
                // Both validations run before any state changes, so an invalid request leaves the
                // encounter as it was.
                request.Validate(); latest.Validate(); busy = true; cancel.Enabled = false;
                // Cancelling is saved before the network call. If the call fails, the catch below
                // turns this into Unknown instead of leaving the authorization looking valid.
                e.State = PharmacyAuthorizationState.Cancelling; _pharmacyData.SaveEncounter(e);
                using var client = new AdvApiClient(latest);
                var result = await client.CancelReservationAsync(request);
                if (!result.Success) throw new InvalidOperationException(result.Message);
                // Success drops the allocation and line amounts, so nothing co-paid remains on the
                // encounter.
                e.State = PharmacyAuthorizationState.Cancelled; e.Message = result.Message; e.Allocation = null; e.LineAmounts.Clear(); _pharmacyData.SaveEncounter(e);
                if (account is not null) _sale.SetParticipation(null);
                // Setting DialogResult to OK closes the details dialog; busy is cleared first so
                // FormClosing does not cancel the close.
                busy = false; form.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { if (e.State == PharmacyAuthorizationState.Cancelling) { e.State = PharmacyAuthorizationState.Unknown; _pharmacyData.SaveEncounter(e); } form.Warn(ex.Message); }
            finally { busy = false; }
        };
        // The portal button appears only for an absolute https address with no user information,
        // opened through the shell.
        if (Uri.TryCreate(e.PortalUrl, UriKind.Absolute, out Uri? portal) && portal.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(portal.UserInfo)) form.ActionButton("Portal ADV", () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(portal.AbsoluteUri) { UseShellExecute = true }), false);
        // The reconciliation buttons appear only while their flags are set; each closes this
        // dialog when it is saved.
        if (e.RequiresReconciliation && !e.ClosedAt.HasValue) form.ActionButton("Reconciliar", () => ReconcileEncounter(e, account, form), false);
        if (e.ClaimOutcomeUnknown) form.ActionButton("Reconciliar factura", () => ReconcileClaim(e, form), false);
        // The services dialog is offered only for a closed, authorized encounter that has a
        // request and an allocation.
        if (e.Request is not null && e.ClosedAt.HasValue && e.State == PharmacyAuthorizationState.Authorized && e.Allocation is not null) form.ActionButton("Serviços ADV", () => { using var dialog = new AdvServicesDialog(_advConfiguration.Read(), e, _pharmacyData); dialog.ShowDialog(form); }, false);
        form.ShowDialog(this);
    }

    private void ReconcileClaim(PharmacyEncounter e, Form owner)
    {
        // Uses the same permission rule as the entity editor.
        if (!_user.CanManageCatalog && !_permissions.AllowsArticle("edit")) throw new InvalidOperationException("A reconciliação exige um responsável autorizado.");
        using var form = new PharmacyEditorForm("Reconciliação de factura ADV", "Registe o resultado confirmado no portal ou pela equipa ADV.\nUma operação em análise deve permanecer bloqueada até decisão definitiva.", 820, 460);
        // The rules below use the selection index: 0 received and completed, 1 not received, 2
        // cancelled at ADV.
        ComboBox outcome = form.Field("Resultado confirmado", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DataSource = new[] { "Operação recebida e concluída", "Operação não recebida / não processada", "Factura cancelada na ADV" } });
        TextBox code = form.TextField("Código da factura confirmado na ADV", e.ClaimCode);
        TextBox reference = form.TextField("Referência do comprovativo / suporte ADV", "");
        var verified = form.Field("Verificação externa", new CheckBox { Text = "Confirmei o resultado definitivo na ADV" });
        form.ActionButton("Guardar reconciliação", () =>
        {
            // The trimmed proof reference must be at least 8 characters, and the confirmation box
            // must be ticked.
            if (!verified.Checked || reference.Text.Trim().Length < 8) throw new InvalidOperationException("Confirme o resultado definitivo e registe a referência do comprovativo.");
            // An invoice code is needed unless the outcome is "not received". It is checked
            // untrimmed: at most 30 characters and no control characters.
            if (outcome.SelectedIndex != 1 && (string.IsNullOrWhiteSpace(code.Text) || code.Text.Length > 30 || code.Text.Any(char.IsControl))) throw new InvalidOperationException("Indique o código da factura confirmado na ADV.");
            // The encounter is read again from the store, so a reconciliation saved elsewhere
            // since this dialog opened is refused.
            var current = _pharmacyData.Encounter(e.AccountId);
            if (!current.ClaimOutcomeUnknown) throw new InvalidOperationException("Este dossier já foi reconciliado. Volte a abri-lo.");
            if (outcome.SelectedIndex != 1) e.ClaimCode = code.Text.Trim();
            // Only a confirmed receipt moves the pending note number into the submitted list; in
            // every outcome the pending number is then cleared.
            if (outcome.SelectedIndex == 0 && !string.IsNullOrWhiteSpace(e.PendingNoteNumber)) e.SubmittedNoteNumbers.Add(e.PendingNoteNumber);
            e.PendingNoteNumber = "";
            e.ClaimOutcomeUnknown = false;
            e.ClaimStatus = $"Reconciliado: {outcome.SelectedItem}";
            // Each reconciliation is appended with an ISO timestamp and the user's login, keeping
            // earlier entries.
            e.ReconciliationNote += $"\n{DateTime.Now:O} · {_user.LoginName} · {e.ClaimStatus} · {reference.Text.Trim()}";
            _pharmacyData.SaveEncounter(e);
            form.DialogResult = DialogResult.OK;
        }, true);
        // The owning details dialog closes on success, so reopening it shows the updated state.
        if (form.ShowDialog(owner) == DialogResult.OK) owner.Close();
    }

    private void ReconcileEncounter(PharmacyEncounter e, Account? account, Form owner)
    {
        if (!_user.CanManageCatalog && !_permissions.AllowsArticle("edit")) throw new InvalidOperationException("A reconciliação exige um responsável autorizado.");
        // Only records a manual check and never calls the ADV API; the encounter is marked
        // Cancelled based on the user's confirmation alone.
        using var form = new PharmacyEditorForm("Reconciliação ADV", "Confirme no portal ou junto da ADV que o pedido não existe ou foi cancelado.\nEsta operação regista a verificação; não cria uma autorização de pagamento.", 780, 430);
        TextBox note = form.TextField("Referência / comprovativo da verificação", "");
        var confirmed = form.Field("Resultado confirmado na ADV", new CheckBox { Text = "Não existe autorização activa para este atendimento" });
        form.ActionButton("Registar verificação", () =>
        {
            if (!confirmed.Checked || note.Text.Trim().Length < 8) throw new InvalidOperationException("Confirme a ausência de autorização activa e registe a referência da verificação.");
            // Replaces any earlier reconciliation note instead of appending to it.
            e.ReconciliationNote = $"{DateTime.Now:O} · {_user.LoginName} · {note.Text.Trim()}";
            e.State = PharmacyAuthorizationState.Cancelled; e.Allocation = null; e.LineAmounts.Clear(); _pharmacyData.SaveEncounter(e);
            // With no account the stored encounter is still updated, but no sale participation is
            // touched.
            if (account is not null) _sale.SetParticipation(null);
            form.DialogResult = DialogResult.OK;
        }, true);
        if (form.ShowDialog(owner) == DialogResult.OK) owner.Close();
    }
}
