using System.Globalization;
using System.Net.Http;
using Xunit;
using Zenvitor.PosFarmacia.Adv;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosMini.Core;

namespace Zenvitor.Tests;

public sealed class AdvServer : IDisposable
{
    /// <summary>
    /// The port passed here is the one Configuration reads back from Server.Port for every endpoint
    /// URL.
    /// </summary>
    internal StandIns.Server Server { get; } = StandIns.Start("adv", "AdvStandIn", StandIns.FreePort());
    public void Dispose() => Server.Dispose();
}

/// <summary>
/// xUnit builds one AdvServer for the whole class but a new AdvTests for each test, so every test
/// gets a fresh sale in _sale while sharing the server and whatever reservations, claims and notes
/// it has stored.
/// </summary>
public class AdvTests(AdvServer fixture) : IClassFixture<AdvServer>
{
    private const string Payer = "500000001", Local = "AO5417-2";
    /// <summary>
    /// The machine's local day, written in invariant yyyy-MM-dd form.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static readonly ParticipationEntityProfile Entity = new() { EntityId = 7, EntityName = "Seguradora A", UsesApi = true, ExternalCode = Payer, ProviderType = ParticipationProviderType.AdvGateway, AssociatedDocumentTypeId = 20 };
    private readonly MiniSaleService _sale = new(new PosService(new JsonMemoryRepository(SaleEngineTests.Catalog())), new MiniSettings(), -20001);

    private AdvConfiguration Configuration(string secret = "segredo-adv", AdvTokenAuthenticationMethod method = AdvTokenAuthenticationMethod.ClientSecretBasic)
    {
        var url = "https://127.0.0.1:" + fixture.Server.Port + "/";
        return new()
        {
            Enabled = true, Environment = AdvEnvironment.Production, ProviderId = "5417", LocalCode = Local, ClientId = "zenvitor-farmacia", ClientSecret = secret,
            TokenAuthenticationMethod = method, TokenEndpoint = url + "oauth/token", EligibilityEndpoint = url + "eligibility", EligibilityCancelEndpoint = url + "eligibility/cancel",
            ExtendedServicesScope = "adv.facturacao", ClaimCreateEndpoint = url + "claims", ClaimUpdateEndpoint = url + "claims/update", ClaimCancelEndpoint = url + "claims/cancel", CreditDebitNoteEndpoint = url + "claims/notes"
        };
    }

    /// <summary>Trusts the stand-in's self-signed certificate and can act while the eligibility call is in flight.</summary>
    private sealed class Trusting(Action? duringEligibility = null) : DelegatingHandler(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The callback runs before the request is passed on, so whatever it changes has
            // happened before the server sees the eligibility call.
            if (request.RequestUri!.AbsolutePath == "/eligibility") duringEligibility?.Invoke();
            return base.SendAsync(request, cancellationToken);
        }
    }

    private AdvApiClient Client(AdvConfiguration? configuration = null, Action? duringEligibility = null) => new(configuration ?? Configuration(), new Trusting(duringEligibility));

    /// <summary>The request and line map as MainForm builds them from the open sale: one act per product.</summary>
    private (Account Account, AdvReservationRequest Request, Dictionary<string, Guid> Map) Reservation(string member, params (int Product, decimal Quantity, string Act)[] lines)
    {
        // Each act is keyed by the Id of the sale line that AddProduct returned, because the loop
        // below walks the account's lines, not these tuples.
        var acts = lines.Select(line => (_sale.AddProduct(line.Product, line.Quantity).Id, line.Act)).ToDictionary(pair => pair.Id, pair => pair.Act);
        var account = _sale.CurrentAccount!;
        var request = new AdvReservationRequest { PayerCode = Payer, MemberCode = member, LocalCode = Local, ProviderReference = $"FARM-1-{account.Id:N}", UserName = "caixa", ClaimDiagnosisList = [new() { DiagnosisCode = "J06.9", DiagnosisDate = Today }] };
        // Sequences count up from 1 in the order of the account's non-removed lines, and each
        // amount is the line's Total; for example, two units of product 1 give 228 Kz.
        foreach (var line in account.Lines.Where(line => !line.IsRemoved))
            request.ClaimLineList.Add(new() { Sequence = (request.ClaimLineList.Count + 1).ToString(CultureInfo.InvariantCulture), MedicalActCode = acts[line.Id], RequestedUnits = line.Quantity, RequestedAmount = new(line.Total, "AOA"), StartDate = Today, EndDate = Today, IvaPercentage = line.VatRate });
        // This must number the lines exactly as the loop above does, so that sequence "1" in a
        // reply maps back to the first line's Id.
        var map = account.Lines.Where(line => !line.IsRemoved).Select((line, index) => (line.Id, Sequence: (index + 1).ToString(CultureInfo.InvariantCulture))).ToDictionary(item => item.Sequence, item => item.Id);
        return (account, request, map);
    }

    private async Task<(AdvReservationRequest Request, AdvParticipationResult Result)> Authorised(AdvApiClient client)
    {
        // Two units of FARM-001 (228 Kz) and one of FARM-002 (50 Kz), both covered, so the
        // approved total is 182.40 + 25 = 207.40 Kz.
        var (account, request, map) = Reservation("BEN-1001", (1, 2m, "FARM-001"), (3, 1m, "FARM-002"));
        return (request, await new AdvParticipationService(client).AuthorizeAsync(account, Entity, request, map));
    }

    [Fact]
    public async Task ReservationIsAuthorisedAndMappedOntoTheSaleLines()
    {
        // 228 Kz at 80 %, 50 Kz at 50 %, and the tea's act is not covered.
        var (account, request, map) = Reservation("BEN-1001", (1, 2m, "FARM-001"), (3, 1m, "FARM-002"), (2, 1m, "FARM-404"));
        using var client = Client();
        var result = await new AdvParticipationService(client).AuthorizeAsync(account, Entity, request, map);
        Assert.Equal("PARTIALLY_APPROVED", result.Response.Status);
        // 207.40 is 182.40 + 25 + 0, and the allocation takes the reservation code from the reply
        // as its authorisation code.
        Assert.Equal((207.40m, result.Response.Code, ParticipationProviderType.AdvGateway, "BEN-1001"), (result.Allocation.Amount, result.Allocation.AuthorizationCode, result.Allocation.ProviderType, result.Allocation.BeneficiaryReference));
        // Member shares are the rest of each line: 228 − 182.40 = 45.60, 50 − 25 = 25, and the
        // denied tea keeps its whole 11 Kz.
        Assert.Equal(new[] { (map["1"], 182.40m, 45.60m), (map["2"], 25m, 25m), (map["3"], 0m, 11m) }, result.Lines.Select(line => (line.LineId, line.ApprovedAmount, line.MemberAmount)));
        _sale.SetParticipation(result.Allocation);
        Assert.Equal(207.40m, _sale.CurrentAccount!.Participation!.Amount);
    }

    [Theory]
    [InlineData("BEN-9999", "FARM-002", 1, "M01")]
    [InlineData("BEN-1001", "FARM-404", 1, "L01")]
    [InlineData("BEN-1001", "FARM-002", 401, "L01")]
    public async Task ReservationIsRefusedWhereTheCoverageTableRefuses(string member, string act, int quantity, string message)
    {
        // Quantity 401 of product 3 makes a line of 401 × 50 = 20,050 Kz, which the case expects
        // to be over FARM-002's line limit.
        var (account, request, map) = Reservation(member, (3, quantity, act));
        using var client = Client();
        var result = await new AdvParticipationService(client).AuthorizeAsync(account, Entity, request, map);
        // A fully refused reply gives no allocation and no line results, rather than an exception.
        Assert.Equal(("REJECTED", null, 0), (result.Response.Status, result.Allocation, result.Lines.Count));
        Assert.Contains(result.Response.Messages.Concat(result.Response.Lines.SelectMany(line => line.Messages)), m => m.Code == message && m.Severity == "F");
    }

    [Fact]
    public async Task ASaleChangedDuringTheCallGetsNoParticipation()
    {
        var (account, request, map) = Reservation("BEN-1001", (1, 1m, "FARM-001"));
        // The quantity changes after the request was built but before it reaches the server, so
        // the approved reply no longer matches the sale.
        using var client = Client(duringEligibility: () => _sale.SetQuantity(map["1"], 2m));
        var error = await Assert.ThrowsAsync<AdvProtocolException>(() => new AdvParticipationService(client).AuthorizeAsync(account, Entity, request, map));
        Assert.Contains("alterado durante o pedido", error.Message);
    }

    [Fact]
    public async Task AnAuthorisedReservationIsCancelled()
    {
        using var client = Client();
        var (request, result) = await Authorised(client);
        var cancellation = new AdvCancellationRequest { PayerCode = Payer, MemberCode = request.MemberCode, LocalCode = Local, ClaimCode = result.Response.Code, ProviderReference = request.ProviderReference, UserName = "caixa", CancellationReasonCode = "02" };
        cancellation.Validate();
        Assert.Equal(new AdvOperationResult(true, "Cancelado na ADV."), await client.CancelReservationAsync(cancellation));
        cancellation.ClaimCode = "E1";
        await Assert.ThrowsAsync<AdvProtocolException>(() => client.CancelReservationAsync(cancellation));
    }

    /// <summary>The claim as AdvServicesDialog builds it from the authorised request and the issued document.</summary>
    private static AdvClaimRequest Claim(AdvReservationRequest request, string reservation) => new()
    {
        PayerCode = request.PayerCode, MemberCode = request.MemberCode, LocalCode = request.LocalCode, AuthorizationCode = reservation, ProviderReference = "FR A/12", InvoiceDate = Today,
        InvoiceAmount = new(request.ClaimLineList.Sum(line => line.RequestedAmount!.Value), "AOA"), ClaimDiagnosisList = request.ClaimDiagnosisList, ClaimLineList = request.ClaimLineList
    };

    [Fact]
    public async Task AClaimIsCreatedUpdatedAndCancelled()
    {
        using var client = Client(Configuration(method: AdvTokenAuthenticationMethod.ClientSecretPost));
        var (request, result) = await Authorised(client);
        var claim = Claim(request, result.Response.Code);
        claim.Validate(allowUpdate: false);
        var created = await client.CreateClaimAsync(claim);
        // The created claim echoes the reservation code as its AuthorizationCode.
        Assert.Equal(("APPROVED", false, false, result.Response.Code), (created.Status, created.Pending, created.HasFatalMessages, created.AuthorizationCode));
        claim.Code = created.Code;
        claim.UpdateReasonCode = "01";
        // An update prices each line from invoiceAmount, so every amount moves there and
        // requestedAmount is cleared; the approved total stays 207.40.
        foreach (var line in claim.ClaimLineList) (line.InvoiceAmount, line.RequestedAmount) = (line.RequestedAmount, null);
        claim.Validate(allowUpdate: true);
        var updated = await client.UpdateClaimAsync(claim);
        Assert.Equal((created.Code, 207.40m), (updated.Code, updated.TotalApprovedAmount!.Value));
        var cancellation = new AdvCancellationRequest { PayerCode = Payer, MemberCode = request.MemberCode, LocalCode = Local, ClaimCode = created.Code, ProviderReference = "FR A/12", CancellationReasonCode = "01" };
        Assert.True((await client.CancelClaimAsync(cancellation)).Success);
        await Assert.ThrowsAsync<AdvProtocolException>(() => client.UpdateClaimAsync(claim));
    }

    [Fact]
    public async Task AClaimForAnUnknownReservationIsRefused()
    {
        var (_, request, _) = Reservation("BEN-1001", (3, 1m, "FARM-002"));
        using var client = Client();
        var created = await client.CreateClaimAsync(Claim(request, "E404"));
        Assert.Equal(("REJECTED", true), (created.Status, created.HasFatalMessages));
    }

    [Fact]
    public async Task ACreditNoteIsReceivedOnce()
    {
        using var client = Client();
        var (request, result) = await Authorised(client);
        var created = await client.CreateClaimAsync(Claim(request, result.Response.Code));
        var note = new AdvCreditDebitNoteRequest { PayerCode = Payer, MemberCode = request.MemberCode, LocalCode = Local, ClaimCode = created.Code, ProviderReference = "FR A/12", TipoNota = "Nota Credito", NumNota = "NC A/3", DataEmissao = Today, ValorBaseComIva = 50m };
        note.Validate();
        Assert.True((await client.SubmitCreditDebitNoteAsync(note)).Success);
        Assert.Equal(new AdvOperationResult(false, "N03: Nota já registada."), await client.SubmitCreditDebitNoteAsync(note));
    }

    [Fact]
    public async Task AWrongClientSecretGetsNoToken()
    {
        var (account, request, map) = Reservation("BEN-1001", (3, 1m, "FARM-002"));
        using var client = Client(Configuration("errado"));
        var error = await Assert.ThrowsAsync<AdvProtocolException>(() => new AdvParticipationService(client).AuthorizeAsync(account, Entity, request, map));
        // With the default Basic authentication and a wrong secret, the token endpoint answers
        // 401, and the message carries that status.
        Assert.Contains("HTTP 401", error.Message);
    }

    [Theory]
    [InlineData("local")]
    [InlineData("diagnosis")]
    [InlineData("dates")]
    [InlineData("accident")]
    [InlineData("email")]
    [InlineData("amount")]
    public async Task AnInvalidReservationIsNotSent(string fault)
    {
        var (account, request, map) = Reservation("BEN-1001", (3, 1m, "FARM-002"));
        var line = request.ClaimLineList[0];
        // Each case breaks one field of a valid request: a local code without its "-2" suffix, no
        // diagnosis, an end date far after today, an accident flag, an email with no domain, or 49
        // Kz against the line's 50 Kz total.
        Action change = fault switch
        {
            "local" => () => request.LocalCode = "AO5417",
            "diagnosis" => () => request.ClaimDiagnosisList.Clear(),
            "dates" => () => line.EndDate = "2099-01-01",
            "accident" => () => request.Accident = "S",
            "email" => () => request.MemberEmail = "maria@",
            _ => () => line.RequestedAmount = new(49m, "AOA")
        };
        change();
        var sent = false;
        using var client = Client(duringEligibility: () => sent = true);
        await Assert.ThrowsAsync<InvalidDataException>(() => new AdvParticipationService(client).AuthorizeAsync(account, Entity, request, map));
        // sent only turns true once the eligibility request reaches the handler, so false shows
        // validation threw before that call.
        Assert.False(sent);
    }

    [Theory]
    [InlineData("total")]
    [InlineData("reason")]
    [InlineData("code")]
    public void AnInvalidClaimIsRefused(string fault)
    {
        var (_, request, _) = Reservation("BEN-1001", (3, 1m, "FARM-002"));
        var claim = Claim(request, "E1001");
        // "total" sets an invoice of 49.99 against the lines' 50. The other two cases give the
        // claim a Code: "code" validates it as a new claim, and "reason" validates it as an update
        // with no UpdateReasonCode set.
        if (fault == "total") claim.InvoiceAmount = new(49.99m, "AOA");
        if (fault != "total") claim.Code = "F1";
        Assert.Throws<InvalidDataException>(() => claim.Validate(allowUpdate: fault == "reason"));
    }

    [Fact]
    public void ConfigurationNeedsHttpsEndpoints()
    {
        var configuration = Configuration();
        configuration.Validate();
        configuration.EligibilityEndpoint = "http://127.0.0.1/eligibility";
        // A single plain-http endpoint is enough to fail validation.
        Assert.Throws<InvalidDataException>(configuration.Validate);
    }

    [Fact]
    public void StoredCredentialsAreEncryptedPerCompany()
    {
        var root = Path.Combine(Path.GetTempPath(), "adv-" + Guid.NewGuid().ToString("N"));
        new AdvConfigurationStore(1, root).Save(Configuration());
        // The secret must not appear in plain text in the saved file.
        Assert.DoesNotContain("segredo-adv", File.ReadAllText(Path.Combine(root, "empresa-1", "adv.json")));
        var read = new AdvConfigurationStore(1, root).Read();
        Assert.Equal(("zenvitor-farmacia", "segredo-adv", Local), (read.ClientId, read.ClientSecret, read.LocalCode));
        File.Copy(Path.Combine(root, "empresa-1", "adv.json"), Path.Combine(Directory.CreateDirectory(Path.Combine(root, "empresa-2")).FullName, "adv.json"));
        // The same file copied into another company's folder reads with an empty secret, so the
        // stored secret is bound to the company number.
        Assert.Equal("", new AdvConfigurationStore(2, root).Read().ClientSecret);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// A well-formed reservation body; the envelope case below wraps it under claimCode E2, which
    /// disagrees with the claim's own code E1.
    /// </summary>
    private const string Claim1 = """{"code":"E1","status":"APPROVED","payerCode":"500000001","memberCode":"BEN-1001","localCode":"AO5417-2"}""";

    /// <summary>
    /// Each case breaks a reply in one way: an unknown status, a duplicated key, an error result,
    /// an envelope code that differs from its claim, an http link, a foreign currency, an unknown
    /// line status, and truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"code":"E1","status":"DONE","payerCode":"500000001","memberCode":"BEN-1001","localCode":"AO5417-2"}""")]
    [InlineData("""{"code":"E1","code":"E2","status":"APPROVED","payerCode":"500000001","memberCode":"BEN-1001","localCode":"AO5417-2"}""")]
    [InlineData("""{"result":"error","payload":{}}""")]
    [InlineData("""{"result":"success","payload":{"status":"SUCCESS","eventpayload":{"claimCode":"E2","claim":[""" + Claim1 + "]}}}")]
    [InlineData("""{"code":"E1","status":"APPROVED","payerCode":"500000001","memberCode":"BEN-1001","localCode":"AO5417-2","advPortalLink":"http://adv/x"}""")]
    [InlineData("""{"code":"E1","status":"APPROVED","payerCode":"500000001","memberCode":"BEN-1001","localCode":"AO5417-2","totalApprovedAmount":{"value":1,"currency":"XYZ"}}""")]
    [InlineData("""{"code":"E1","status":"APPROVED","payerCode":"500000001","memberCode":"BEN-1001","localCode":"AO5417-2","claimLineList":[{"sequence":"1","medicalActCode":"A","requestedUnits":1,"status":"MAYBE"}]}""")]
    [InlineData("""{"code":"E1",""")]
    public void AMalformedReplyIsRefused(string json) => Assert.Throws<AdvProtocolException>(() => AdvResponseParser.Parse(json));

    [Theory]
    [InlineData("500000002", 25)]
    [InlineData(Payer, 60)]
    [InlineData(Payer, 20)]
    public void AReplyThatDoesNotMatchTheSaleIsRefused(string payer, int approved)
    {
        var (account, request, map) = Reservation("BEN-1001", (3, 1m, "FARM-002"));
        // The reply totals 25 Kz on a single 50 Kz line: payer 500000002 is not the entity's code,
        // 60 approves more than the line asked, and 20 disagrees with the 25 total.
        var reply = AdvResponseParser.Parse($$$"""{"code":"E1","status":"APPROVED","payerCode":"{{{payer}}}","memberCode":"BEN-1001","localCode":"{{{Local}}}","totalApprovedAmount":{"value":25,"currency":"AOA"},"claimLineList":[{"sequence":"1","medicalActCode":"FARM-002","requestedUnits":1,"status":"APPROVED","requestedAmount":{"value":50,"currency":"AOA"},"approvedAmount":{"value":{{{approved}}},"currency":"AOA"}}]}""");
        Assert.Throws<AdvProtocolException>(() => AdvParticipationService.Map(account, Entity, request, map, reply));
    }
}
