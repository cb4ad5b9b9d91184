/*
 * Unit tests for the mini till's core services: product search by code and text, PLU barcode
 * decoding, cash withdrawals, supervisor authorisation with its audit trail, co-payment allocation
 * through manual and REST providers, and JSON settings persistence. Several services are built
 * over small in-memory doubles declared just before the test that uses them. The doubles keep what
 * the services hand them, such as receipts and audits, so a test can check both the returned value
 * and the side effect. The REST co-payment test starts a local HTTP server, and the settings test
 * writes to a temporary folder that it deletes at the end.
 */
using Xunit;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosMini.Core;

namespace Zenvitor.Tests;

public class MiniCoreTests
{
    /// <summary>
    /// Shared catalogue for the search tests; the expected ids 1, 2 and 3 in the first theory refer
    /// to its products.
    /// </summary>
    private static readonly List<Product> Products = SaleEngineTests.Catalog().Products;
    /// <summary>
    /// Only Description is offered as a search field, so the exact barcode and reference hits in
    /// the first theory show that exact-code lookup is expected whatever the field list.
    /// </summary>
    private static readonly ProductSearchField[] Fields = [ProductSearchField.Description];
    /// <summary>
    /// Cashier is the requester in every authorisation and withdrawal test; Boss is the operator
    /// the Supervisors double returns for valid credentials.
    /// </summary>
    private static readonly MiniOperator Cashier = new(1, "caixa", "Rosa", 1, 1, 4, "Caixa");
    private static readonly MiniOperator Boss = new(2, "chefe", "Paulo", 3, 1, 5, "Gerente");

    /// <summary>
    /// The first case expects the query to be trimmed of surrounding whitespace, including CR/LF,
    /// before the barcode match. A one-letter query matches three descriptions and their order
    /// 2,1,3 is asserted. A blank query gives no match at all.
    /// </summary>
    [Theory]
    [InlineData("5601234\r\n", ProductSearchMatch.Exact, "1", ProductSearchExactSource.CodigoBarrasStock)]
    [InlineData("xr-1", ProductSearchMatch.Exact, "3", ProductSearchExactSource.Reference)]
    [InlineData("cha", ProductSearchMatch.Partial, "2", ProductSearchExactSource.None)]
    [InlineData("a", ProductSearchMatch.Partial, "2,1,3", ProductSearchExactSource.None)]
    [InlineData("  ", ProductSearchMatch.None, "", ProductSearchExactSource.None)]
    public void ProductSearchFindsExactCodesBeforeText(string query, ProductSearchMatch match, string ids, ProductSearchExactSource source)
    {
        var result = new ProductSearchService().Search(Products, query, Fields);
        // Match kind and ordered ids are compared as one tuple, so a change in the order of
        // partial results fails the test.
        Assert.Equal((match, ids), (result.Match, string.Join(",", result.Products.Select(product => product.Id))));
        // ExactSources is null when nothing matched exactly; otherwise it must hold exactly one
        // entry, because Single throws on zero or several.
        Assert.Equal(source, result.ExactSources?.Values.Single() ?? ProductSearchExactSource.None);
        Assert.False(result.HasDuplicateExactCode);
    }

    /// <summary>
    /// Repository double whose exact lookup returns two products sharing the queried code. Product
    /// 9 loads as unavailable and text search finds nothing.
    /// </summary>
    private sealed class SearchRepository : IProductSearchRepository
    {
        public IReadOnlyList<ProductSearchRecord> FindExact(string query) =>
            [new(1, "P1", "", "", "", "", "", "", query), new(9, "", "", "", "", "", "", "", query)];
        public IReadOnlyList<ProductSearchRecord> FindText(string query) => [];
        public IReadOnlyList<Product> LoadProducts(IReadOnlyCollection<int> ids) => [new() { Id = 9, Name = "Inactivo", IsAvailable = false }];
    }

    [Fact]
    public void RepositorySearchReportsADuplicateExactCode()
    {
        // The result is expected to keep only product 1, leaving out the unavailable product 9,
        // while still flagging the code as duplicated and reporting Barcode as the matching field.
        var result = new ProductSearchService(new SearchRepository()).Search(Products, "777", Fields);
        Assert.Equal(1, Assert.Single(result.Products).Id);
        Assert.True(result.HasDuplicateExactCode);
        Assert.Equal((ProductSearchField?)ProductSearchField.Barcode, result.ExactField);
    }

    /// <summary>
    /// Worked numbers: in Weight mode the quantity 1.25 times the 114 unit price gives the 142.5
    /// total; in TotalPrice mode the total 114 divided by the same unit price gives quantity 1.
    /// </summary>
    [Theory]
    [InlineData(PluValueMode.Weight, "2100123012503", "00123", 1.25, 142.5)]
    [InlineData(PluValueMode.TotalPrice, "2100123114009", "00123", 1, 114)]
    public void PluBarcodeCarriesWeightOrPrice(PluValueMode mode, string code, string product, double quantity, double total)
    {
        var settings = new PluBarcodeSettings { Enabled = true, ValueMode = mode, DecimalPlaces = mode == PluValueMode.Weight ? 3 : 2 };
        // The unit price passed in is what turns a weight into a total, or a total into a
        // quantity.
        Assert.True(new PluBarcodeDecoder().TryDecode(code, settings, 114m, out var result));
        Assert.Equal((product, (decimal)quantity, (decimal)total), (result!.ProductCode, result.Quantity, result.TotalPrice));
    }

    /// <summary>
    /// Refused inputs: a code that differs from the accepted weight code only in its last digit,
    /// one with a different leading pair of digits, a six-character code, and an otherwise accepted
    /// price code when the unit price is 0.
    /// </summary>
    [Theory]
    [InlineData("2100123012504", 114)]
    [InlineData("5600123012503", 114)]
    [InlineData("210012", 114)]
    [InlineData("2100123114009", 0)]
    public void PluBarcodeRefusesOtherCodes(string code, double unitPrice) =>
        Assert.False(new PluBarcodeDecoder().TryDecode(code, new PluBarcodeSettings { Enabled = true, DecimalPlaces = 0 }, (decimal)unitPrice, out _));

    /// <summary>
    /// Withdrawal store double that keeps receipts in memory in insertion order; Record returns the
    /// receipt it has just appended.
    /// </summary>
    private sealed class WithdrawalStore : ICashWithdrawalStore
    {
        public List<CashWithdrawalReceipt> Receipts { get; } = [];
        public CashWithdrawalReceipt Record(CashWithdrawalRequest request)
        {
            Receipts.Add(new(Guid.NewGuid(), DateTime.Now, request.Amount, request.Reason, request.ShiftId, request.Requester, request.Supervisor, request.DocumentTypeId));
            return Receipts[^1];
        }
        public IReadOnlyList<CashWithdrawalReceipt> ReadAll() => Receipts;
    }

    [Fact]
    public void CashWithdrawalIsRecordedWithATrimmedReason()
    {
        var store = new WithdrawalStore();
        var service = new CashWithdrawalService(store);
        // The reason is expected back trimmed. The four calls after it each vary one input: zero
        // amount, shift 0, document type 0 as the sixth argument, and a blank reason. Each must
        // throw.
        Assert.Equal("Depósito", service.Record(new(5000m, "  Depósito ", 3, Cashier, Boss)).Reason);
        Assert.Throws<InvalidOperationException>(() => service.Record(new(0m, "x", 3, Cashier, Boss)));
        Assert.Throws<InvalidOperationException>(() => service.Record(new(1m, "x", 0, Cashier, Boss)));
        Assert.Throws<InvalidOperationException>(() => service.Record(new(1m, "x", 3, Cashier, Boss, 0)));
        Assert.Throws<InvalidOperationException>(() => service.Record(new(1m, " ", 3, Cashier, Boss)));
        // Only the first, valid request reached the store, so refused requests are expected to be
        // rejected before Record is called.
        Assert.Single(service.ReadAll());
    }

    /// <summary>
    /// One double plays all three collaborators of SupervisorAuthorizationService: the credential
    /// check, the audit log and eligibility.
    /// </summary>
    private sealed class Supervisors : ISupervisorCredentialValidator, IAuthorizationAuditStore, IAuthorizationEligibility
    {
        public List<AuthorizationAudit> Audits { get; } = [];
        /// <summary>
        /// The cashier login validates with any password, so the third theory case passes the
        /// credential check and is refused at eligibility instead.
        /// </summary>
        public MiniOperator Validate(SupervisorCredentials credentials) =>
            credentials is { LoginName: "chefe", Password: "1234" } ? Boss
            : credentials.LoginName == "caixa" ? Cashier : throw new UnauthorizedAccessException("Credenciais inválidas.");
        public void Append(AuthorizationAudit audit) => Audits.Add(audit);
        public IReadOnlyList<AuthorizationAudit> ReadAll() => Audits;
        /// <summary>
        /// Eligibility ignores the operation and looks only at the supervisor's Level.
        /// </summary>
        public bool CanAuthorize(MiniOperator supervisor, RestrictedOperation operation) => supervisor.Level >= 3;
    }

    /// <summary>
    /// Each case expects exactly one audit entry, including the blank-login and bad-password
    /// refusals, so every attempt is logged whatever its outcome.
    /// </summary>
    [Theory]
    [InlineData("chefe", "1234", true, "Autorizado por Paulo.")]
    [InlineData("chefe", "9", false, "Credenciais inválidas.")]
    [InlineData("caixa", "1", false, "Rosa não tem permissão para autorizar esta operação.")]
    [InlineData(" ", "1", false, "Indique o supervisor e a respectiva credencial.")]
    public void SupervisorAuthorizationIsDecidedAndAudited(string login, string password, bool granted, string message)
    {
        var supervisors = new Supervisors();
        var service = new SupervisorAuthorizationService(supervisors, supervisors, supervisors);
        // The 3 in this context is expected back as the audit's ProductId.
        var result = service.Authorize(new(Cashier, RestrictedOperation.Discount, "Desconto de 10%", 1, 3, 2m), new(login, password));
        Assert.Equal((granted, message), (result.Granted, result.Message));
        var audit = Assert.Single(supervisors.Audits);
        Assert.Equal((granted, RestrictedOperation.Discount, (int?)3, Cashier), (audit.Granted, audit.Operation, audit.ProductId, audit.Requester));
    }

    /// <summary>
    /// Configuration store double: only ReadEntities and ReadStation return data, and the save and
    /// remove members do nothing. Station is one mutable object that the tests edit in place
    /// between calls.
    /// </summary>
    private sealed class ParticipationStore(params ParticipationEntityProfile[] entities) : IParticipationConfigurationStore
    {
        public ParticipationStationConfiguration Station { get; } = new();
        public IReadOnlyList<ParticipationEntityProfile> ReadEntities() => entities;
        public void SaveEntity(ParticipationEntityProfile profile) { }
        public void SaveEntities(IReadOnlyList<ParticipationEntityProfile> profiles) { }
        public void RemoveEntity(int entityId) { }
        public ParticipationStationConfiguration ReadStation() => Station;
        public void SaveStation(ParticipationStationConfiguration configuration) { }
    }

    /// <summary>
    /// Two entities sharing document type 20: a manual one, and a REST one that the server
    /// identifies by its ExternalCode.
    /// </summary>
    private static readonly ParticipationEntityProfile Manual = new() { EntityId = 5, EntityName = "Empresa", AssociatedDocumentTypeId = 20 };
    private static readonly ParticipationEntityProfile Rest = new() { EntityId = 6, EntityName = "ENSA", UsesApi = true, ProviderType = ParticipationProviderType.GenericRest, ExternalCode = "ENSA01", AssociatedDocumentTypeId = 20 };

    /// <summary>
    /// At first the station allows only entity 5, so the REST entity is refused until a test adds
    /// 6. The account total is 1 × 1000 = 1000, which is both the base for percentages and the
    /// upper limit.
    /// </summary>
    private static (ParticipationService Service, ParticipationStore Store, Account Account) Participation()
    {
        var store = new ParticipationStore(Manual, Rest);
        store.Station.AllowedEntityIds.Add(5);
        var account = new Account { CustomerName = "Ana", Lines = [new() { Quantity = 1m, UnitGrossPrice = 1000m }] };
        return (new ParticipationService(store, [new ManualParticipationProvider(), new GenericRestParticipationProvider()]), store, account);
    }

    [Fact]
    public async Task ManualCoPaymentBecomesAnAllocation()
    {
        var (service, _, account) = Participation();
        Assert.Equal("Empresa", Assert.Single(service.AvailableEntities()).EntityName);
        // Worked: 250.004 is expected to round to 250, which is 25% of the 1000 total; the
        // beneficiary reference is trimmed.
        var allocation = await service.AuthorizeAsync(account, Manual, 250.004m, " B-1 ");
        Assert.Equal((250m, 25m, "B-1", ParticipationProviderType.Manual, 20), (allocation.Amount, allocation.Percentage, allocation.BeneficiaryReference, allocation.ProviderType, allocation.DocumentTypeId));
        // 1000.01 exceeds the 1000 total, and the REST entity is not yet allowed at this station,
        // so both calls throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AuthorizeAsync(account, Manual, 1000.01m, ""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AuthorizeAsync(account, Rest, 10m, ""));
    }

    [Fact]
    public async Task RestCoPaymentIsAskedOfTheEntityServer()
    {
        var (service, store, account) = Participation();
        // Allowing entity 6 and giving it an endpoint and API key is what lets the REST provider
        // reach the local server.
        store.Station.AllowedEntityIds.Add(6);
        using var server = StandIns.Start("participation-rest", "ParticipationRest", StandIns.FreePort());
        store.Station.CredentialsByEntity[6] = new() { Endpoint = server.Url + "autorizacoes", ApiKey = "chave-ensa" };
        var allocation = await service.AuthorizeAsync(account, Rest, 900m, "B-1");
        // 800 granted against a 900 request shows the amount is taken from the server's answer.
        // The authorisation code is expected to begin with the entity's ExternalCode.
        Assert.Equal((800m, ParticipationProviderType.GenericRest), (allocation.Amount, allocation.ProviderType));
        Assert.StartsWith("AUT-ENSA01-", allocation.AuthorizationCode);
        // A blank beneficiary is refused with its own message. Changing the API key on the same
        // credentials object makes the next call fail.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AuthorizeAsync(account, Rest, 900m, " "));
        Assert.Equal("Indique o número de beneficiário.", refused.Message);
        store.Station.CredentialsByEntity[6].ApiKey = "errada";
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AuthorizeAsync(account, Rest, 900m, "B-1"));
    }

    [Fact]
    public void SettingsAreSavedAndLoaded()
    {
        // Unique folder that does not exist yet, so the first Load shows that defaults are
        // returned without a file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        var store = new JsonMiniSettingsStore(path);
        Assert.Equal(RepeatedProductMode.AggregateAndMoveToEnd, store.Load().RepeatedProductMode);
        var settings = new MiniSettings { CustomerRequired = true, RepeatedProductMode = RepeatedProductMode.SeparateLine };
        settings.CashDrawer = new() { Enabled = true, Mode = CashDrawerConnectionMode.Serial, PortName = "/dev/ttyS0" };
        // Removing a default feature checks that its absence survives the save and load round
        // trip.
        settings.ActiveFeatures.Remove(MiniFeature.Discount);
        store.Save(settings);
        var loaded = store.Load();
        Assert.Equal((true, RepeatedProductMode.SeparateLine, "/dev/ttyS0", false), (loaded.CustomerRequired, loaded.RepeatedProductMode, loaded.CashDrawer.PortName, loaded.ActiveFeatures.Contains(MiniFeature.Discount)));
        // The drawer command bytes are compared in full; no CommandHex was set on these settings.
        Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, loaded.CashDrawer.Command());
        loaded.Shortcuts["Search"] = "F7";
        // This shortcut change makes Save throw, and the following Load still shows the earlier
        // settings, so a refused save leaves the stored file as it was.
        Assert.Throws<InvalidDataException>(() => store.Save(loaded));
        Assert.True(store.Load().CustomerRequired);
        // Deletes the whole temporary folder, not only the settings file.
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void InvalidCashDrawerAndPluSettingsAreRefused()
    {
        // An odd-length hex string and a serial drawer with no port name both fail validation.
        Assert.Throws<InvalidOperationException>(() => new CashDrawerSettings { CommandHex = "1B 7" }.Validate());
        Assert.Throws<InvalidOperationException>(() => new CashDrawerSettings { Mode = CashDrawerConnectionMode.Serial }.Validate());
        var settings = new MiniSettings { Plu = { Enabled = true, Prefixes = " , 2a" } };
        // Enabled PLU settings whose prefixes are all blank or non-numeric make MiniSettings
        // validation throw.
        Assert.Throws<InvalidDataException>(settings.Validate);
        // PrefixSet drops empty and non-numeric entries and trims the rest, so "20, 2a,,21" yields
        // 20 and 21. OrderBy fixes the order because only the contents are asserted.
        Assert.Equal(new[] { "20", "21" }, new PluBarcodeSettings { Prefixes = "20, 2a,,21" }.PrefixSet().OrderBy(value => value));
    }
}
