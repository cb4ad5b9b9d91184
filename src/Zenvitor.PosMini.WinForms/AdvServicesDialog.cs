/*
 * Lets staff send an already issued fiscal sale to the insurer as a claim, or as an update,
 * cancellation or credit/debit note, through AdvApiClient. Each operation is a local function that
 * builds and validates its request, then calls BeginSend before any network call. BeginSend checks
 * the environment and identity, then marks the encounter's outcome as unknown and persists that
 * through the store. RunOperation clears the flag and saves only after the call succeeds. A failed
 * or interrupted send therefore leaves the encounter blocked until it is reconciled. Export builds
 * the same claim request but only writes it to a JSON file.
 */
using Zenvitor.PosFarmacia.Adv;
using System.Globalization;
using System.Text.Json;

namespace Zenvitor.PosMini.WinForms;

/// <summary>
/// Every operation reads from and writes to the one PharmacyEncounter passed in, and persists it
/// through the shared PharmacyDataStore.
/// </summary>
internal sealed class AdvServicesDialog : PharmacyEditorForm
{
    private readonly AdvConfiguration _configuration;
    private readonly PharmacyEncounter _encounter;
    private readonly PharmacyDataStore _store;
    /// <summary>
    /// True while an operation is running; it blocks re-entry and stops the form from closing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by create or update when the insurer's answer is pending or carries fatal messages;
    /// RunOperation copies it into ClaimOutcomeUnknown.
    /// </summary>
    private bool _awaitingDecision;

    internal AdvServicesDialog(AdvConfiguration configuration, PharmacyEncounter encounter, PharmacyDataStore store)
        : base("Serviços ADV do documento", $"O documento Zenvitor já foi emitido. Os serviços adicionais só ficam disponíveis com endpoints e scope fornecidos pela ADV.\nUma submissão incerta fica bloqueada para evitar documentos duplicados.", 880, 720)
    {
        _configuration = configuration;
        _encounter = encounter;
        _store = store;
        Field("Documento Zenvitor", new TextBox { Text = encounter.FiscalDocumentNumber, ReadOnly = true }, rowHeight: 48);
        Field("Elegibilidade ADV", new TextBox { Text = encounter.ReservationCode, ReadOnly = true }, rowHeight: 48);
        Field("Estado de facturação", new Label { Text = encounter.ClaimStatus, AutoEllipsis = true }, rowHeight: 60);
        // Read-only, so its text always equals the stored ClaimCode, or is blank when none exists;
        // RequiredCode depends on this.
        var code = TextField("Código da factura na ADV", encounter.ClaimCode, false);
        code.ReadOnly = true;
        var updateReason = Field("Motivo de actualização (código ADV)", new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DataSource = AdvReferenceValues.UpdateReasons.ToList()
        }, rowHeight: 48);
        // Items are key/value pairs showing Value; CancelAsync sends the Key of the selected pair.
        var cancellation = Field("Motivo de cancelamento", new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DataSource = AdvReferenceValues.CancellationReasons.ToList(),
            DisplayMember = "Value"
        }, rowHeight: 48);
        var type = Field("Tipo de nota", new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DataSource = new[] { "Nota Credito", "Nota Debito" }
        }, rowHeight: 48);
        var number = TextField("Número da nota já emitida no Zenvitor", "", false);
        var date = Field("Data de emissão da nota", new DateTimePicker { Format = DateTimePickerFormat.Short }, rowHeight: 48);
        var taxable = Field("Base da nota com IVA (Kz)", Money(), rowHeight: 48);
        var exempt = Field("Base da nota isenta de IVA (Kz)", Money(), rowHeight: 48);
        Field("Disponibilidade", new Label
        {
            Text = "A ADV declara a facturação e a consulta de referência indisponíveis nesta versão. A emissão fiscal Zenvitor é independente.",
            AutoEllipsis = true
        }, rowHeight: 68);
        var operations = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
        Field("Operações", operations, rowHeight: 140);

        // Rejects a second creation once a claim code is stored. Validation runs before BeginSend,
        // so a bad request fails without marking the outcome unknown.
        async Task<string> CreateAsync()
        {
            if (!string.IsNullOrWhiteSpace(encounter.ClaimCode)) throw new InvalidOperationException("Esta factura já tem um código ADV. Utilize actualização.");
            var request = BuildClaim(encounter);
            request.Validate(allowUpdate: false);
            BeginSend("Criação de factura");
            using var api = new AdvApiClient(_configuration, null);
            var response = await api.CreateClaimAsync(request);
            encounter.ClaimCode = response.Code;
            // Records the returned code even when the result is pending, so a later update or
            // reconciliation can refer to it.
            _awaitingDecision = response.Pending || response.HasFatalMessages;
            return $"Factura ADV {response.Code}: {response.Status}";
        }
        async Task<string> UpdateAsync()
        {
            var request = BuildClaim(encounter);
            request.Code = RequiredCode(code.Text);
            request.UpdateReasonCode = (string?)updateReason.SelectedItem;
            // An update reports each line's amount as InvoiceAmount instead of RequestedAmount.
            // These lines come from BuildClaim's fresh copy, so the encounter's own request lines
            // stay unchanged.
            foreach (var line in request.ClaimLineList)
            {
                line.InvoiceAmount = line.RequestedAmount;
                line.RequestedAmount = null;
            }
            request.Validate(allowUpdate: true);
            BeginSend("Actualização de factura");
            using var api = new AdvApiClient(_configuration, null);
            var response = await api.UpdateClaimAsync(request);
            encounter.ClaimCode = response.Code;
            _awaitingDecision = response.Pending || response.HasFatalMessages;
            return $"Actualização ADV {response.Code}: {response.Status}";
        }
        async Task<string> CancelAsync()
        {
            var request = new AdvCancellationRequest
            {
                PayerCode = encounter.Request!.PayerCode,
                MemberCode = encounter.Request.MemberCode,
                LocalCode = encounter.Request.LocalCode,
                ClaimCode = RequiredCode(code.Text),
                ProviderReference = encounter.FiscalDocumentNumber,
                CancellationReasonCode = ((KeyValuePair<string, string>)cancellation.SelectedItem!).Key
            };
            request.Validate();
            BeginSend("Cancelamento de factura");
            using var api = new AdvApiClient(_configuration, null);
            var response = await api.CancelClaimAsync(request);
            // BeginSend has already set ClaimOutcomeUnknown, and this throw skips the save. The
            // encounter stays blocked and the user sees the "not confirmed" warning.
            if (!response.Success) throw new InvalidOperationException(response.Message);
            return "Factura ADV cancelada. O documento Zenvitor mantém o seu estado fiscal.";
        }
        async Task<string> NoteAsync()
        {
            // The duplicate check is case-insensitive, so "nc-12" is refused when "NC-12" was
            // already submitted.
            var noteNumber = number.Text.Trim();
            if (encounter.SubmittedNoteNumbers.Contains(noteNumber, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Esta nota já foi submetida à ADV.");
            var request = new AdvCreditDebitNoteRequest
            {
                PayerCode = encounter.Request!.PayerCode,
                MemberCode = encounter.Request.MemberCode,
                LocalCode = encounter.Request.LocalCode,
                ClaimCode = RequiredCode(code.Text),
                ProviderReference = encounter.FiscalDocumentNumber,
                TipoNota = (string)type.SelectedItem!,
                NumNota = noteNumber,
                DataEmissao = date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ValorBaseComIva = taxable.Value,
                ValorBaseIsentoIva = exempt.Value
            };
            request.Validate();
            // Written before the send and cleared only on success, so an interrupted send leaves a
            // trace of which note was in flight.
            encounter.PendingNoteNumber = noteNumber;
            BeginSend($"Envio de nota {noteNumber}");
            using var api = new AdvApiClient(_configuration, null);
            var response = await api.SubmitCreditDebitNoteAsync(request);
            if (!response.Success) throw new InvalidOperationException(response.Message);
            encounter.SubmittedNoteNumbers.Add(noteNumber);
            encounter.PendingNoteNumber = "";
            return $"Nota {noteNumber} recebida pela ADV.";
        }
        // Enabled is worked out once, when the dialog is built: the endpoint and
        // ExtendedServicesScope must be non-blank, and no earlier outcome may be unknown.
        void Add(string label, string endpoint, Func<Task<string>> operation)
        {
            var button = new Button { Text = label, Width = 188, Height = 38, FlatStyle = FlatStyle.Flat, Enabled = !string.IsNullOrWhiteSpace(endpoint)
                && !string.IsNullOrWhiteSpace(configuration.ExtendedServicesScope)
                && !encounter.ClaimOutcomeUnknown };
            button.Click += async (_, _) => await RunOperation(label, operation);
            operations.Controls.Add(button);
        }
        Add("Submeter factura", configuration.ClaimCreateEndpoint, CreateAsync);
        Add("Actualizar factura", configuration.ClaimUpdateEndpoint, UpdateAsync);
        Add("Cancelar factura ADV", configuration.ClaimCancelEndpoint, CancelAsync);
        Add("Enviar nota Zenvitor", configuration.CreditDebitNoteEndpoint, NoteAsync);
        // Needs the same preconditions as submission, but never calls BeginSend, so it works in
        // the Test environment and leaves the encounter's state unchanged.
        ActionButton("Exportar pedido", () =>
        {
            var request = BuildClaim(encounter);
            request.Validate(false);
            using var save = new SaveFileDialog { Title = "Guardar pedido de factura para homologação ADV", Filter = "Pedido ADV (*.json)|*.json", FileName = $"ADV-{encounter.AccountId:N}.json" };
            if (save.ShowDialog(this) == DialogResult.OK) File.WriteAllText(save.FileName, AdvJson.Serialize(request));
        }, false);
        // Prevents closing mid-send, which would otherwise leave the async continuation writing to
        // a closed form.
        FormClosing += (_, e) => { if (_busy) e.Cancel = true; };
    }
    /// <summary>
    /// The typed code, once trimmed, must equal the stored ClaimCode. For example, " A17 " passes
    /// against "A17" and returns "A17", while a blank value or a blank stored code throws.
    /// </summary>
    private string RequiredCode(string value) => !string.IsNullOrWhiteSpace(value) && value.Trim() == _encounter.ClaimCode
        ? value.Trim()
        : throw new InvalidOperationException("Esta operação exige o código da factura ADV guardado no dossier. Reconcilie primeiro a factura.");
    /// <summary>
    /// Amount inputs with two decimals and a ceiling of 99,999,999.99.
    /// </summary>
    private static NumericUpDown Money() => new() { DecimalPlaces = 2, Maximum = 99999999.99M, ThousandsSeparator = true };
    /// <summary>
    /// The checks run in a fixed order: configuration, refusal of the Test environment, then a
    /// match of environment, provider and local code against the identity recorded at eligibility.
    /// The pending flag is persisted last, just before the caller's network request, so a crash
    /// mid-request still leaves it set.
    /// </summary>
    private void BeginSend(string operation)
    {
        _configuration.Validate();
        if (_configuration.Environment == AdvEnvironment.Test) throw new InvalidOperationException("Documentos fiscais reais não são enviados para o ambiente de testes. Utilize a exportação para preparar homologação.");
        if (_encounter.ProviderIdentity != $"{_configuration.Environment}|{_configuration.ProviderId}|{_configuration.LocalCode}")
            throw new InvalidOperationException("O ambiente, prestador ou local não corresponde ao da elegibilidade.");
        // Reads the stored copy rather than the in-memory encounter, so a pending submission saved
        // elsewhere for the same account also blocks this one.
        if (_store.Encounter(_encounter.AccountId).ClaimOutcomeUnknown)
            throw new InvalidOperationException("Existe uma submissão pendente de reconciliação junto da ADV.");
        _encounter.ClaimOutcomeUnknown = true;
        _encounter.ClaimStatus = operation + ": aguarda confirmação ADV";
        _store.BeginClaimSubmission(_encounter);
    }
    /// <summary>
    /// Runs one operation at a time. On success it saves the final status and closes the dialog
    /// with OK. On any exception the dialog stays open with the message, and "not confirmed" is
    /// added whenever the outcome flag is set.
    /// </summary>
    private async Task RunOperation(string label, Func<Task<string>> operation)
    {
        if (_busy) return;
        _busy = true;
        UseWaitCursor = true;
        // Reset so a value left from an earlier run cannot carry into this one.
        _awaitingDecision = false;
        try
        {
            var message = await operation();
            _encounter.ClaimOutcomeUnknown = _awaitingDecision;
            _encounter.ClaimStatus = message;
            _store.SaveEncounter(_encounter);
            Warn(message);
            // Cleared before DialogResult is set, because setting it closes the form and the
            // FormClosing handler would cancel the close while _busy is true.
            _busy = false;
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            Warn(ex.Message + (_encounter.ClaimOutcomeUnknown ? "\nResultado não confirmado. Consulte a ADV antes de repetir." : ""));
        }
        finally
        {
            _busy = false;
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Fails unless the sale is closed with a fiscal number and its approved reservation matches
    /// the allocation's authorization, payer and member. A refused or manual co-payment can
    /// therefore never be billed.
    /// </summary>
    internal static AdvClaimRequest BuildClaim(PharmacyEncounter encounter)
    {
        var request = encounter.Request ?? throw new InvalidOperationException("Este atendimento não possui pedido ADV.");
        if (encounter.ClosedAt is null || string.IsNullOrWhiteSpace(encounter.FiscalDocumentNumber))
            throw new InvalidOperationException("Emita primeiro o documento Zenvitor.");
        if (encounter.State != PharmacyAuthorizationState.Authorized || encounter.Allocation is null ||
            encounter.Allocation.AuthorizationCode != encounter.ReservationCode || string.IsNullOrWhiteSpace(encounter.ReservationCode) ||
            encounter.Allocation.ExternalCode != request.PayerCode || encounter.Allocation.BeneficiaryReference != request.MemberCode)
            throw new InvalidOperationException("A factura ADV exige uma elegibilidade aprovada aplicada à venda. Um pedido recusado ou uma comparticipação manual não autoriza facturação ADV.");
        // The JSON round-trip gives independent line objects, so callers can change them without
        // touching encounter.Request.
        var documentLines = JsonSerializer.Deserialize<List<AdvRequestLine>>(AdvJson.Serialize(request.ClaimLineList), AdvJson.Options)!;
        // The invoice total is the sum of each line's RequestedAmount, with missing amounts
        // counted as zero; lines of 1200.50 and null give 1200.50 AOA.
        return new AdvClaimRequest
        {
            PayerCode = request.PayerCode,
            MemberCode = request.MemberCode,
            LocalCode = request.LocalCode,
            AuthorizationCode = encounter.ReservationCode,
            ProviderReference = encounter.FiscalDocumentNumber,
            InvoiceDate = encounter.ClosedAt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            InvoiceAmount = new AdvAmount(documentLines.Sum(l => l.RequestedAmount?.Value ?? 0), "AOA"),
            ClaimDiagnosisList = request.ClaimDiagnosisList,
            ClaimLineList = documentLines
        };
    }
}
