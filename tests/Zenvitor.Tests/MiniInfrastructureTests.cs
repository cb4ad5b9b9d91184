/*
 * Integration tests for the mini till's ERP-backed infrastructure, each run against the database
 * that ErpTestDatabase.Create prepares. They cover product lookup by every code column and by text
 * per warehouse, line permissions and supervisor eligibility from user profiles, and supervisor
 * approval with a JSON audit file. They also cover the per-company stores for withdrawals and
 * encrypted co-payment settings. Logins are authenticated first, and the session or its
 * MiniOperator form is passed to the reader under test.
 */
using Xunit;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;

namespace Zenvitor.Tests;

/// <summary>
/// Membership of the shared ErpTestDatabase collection keeps these tests from running in parallel
/// with the other classes in that collection.
/// </summary>
[Collection(ErpTestDatabase.Collection)]
public class MiniInfrastructureTests
{
    /// <summary>
    /// Authenticates against the ERP users and converts the session to the till's operator type.
    /// </summary>
    private static MiniOperator Operator(ZenvitorErpConfiguration configuration, string login, string password) =>
        new AccessErpUserAuthenticator(configuration).Authenticate(login, password).ToMini();

    /// <summary>
    /// Product id 0 means no match: discontinued products and products without a designation must
    /// not be found by any code.
    /// </summary>
    [Theory]
    [InlineData("5601234000011", 1)] // stock barcode
    [InlineData("15601234000018", 1)] // wholesale barcode
    [InlineData("2000000000046", 4)] // retail barcode
    [InlineData("MED-002", 2)]
    [InlineData("A0003", 3)]
    [InlineData("PAR500", 1)]
    [InlineData("5601234000097", 0)] // discontinued
    [InlineData("5601234000103", 0)] // no designation
    public void ExactSearchFindsEveryCodeColumn(string code, int productId)
    {
        var configuration = ErpTestDatabase.Create();
        var repository = new AccessErpProductSearchRepository(configuration,
            new AccessErpUserAuthenticator(configuration).Authenticate("ana", "1234"));
        // Builds either an empty or a one-item expectation and compares it, in order, with the ids
        // found.
        Assert.Equal(productId == 0 ? [] : [productId], repository.FindExact(code).Select(record => record.ProductId));
    }

    [Fact]
    public void TextSearchAndLoadingGoThroughTheWarehouse()
    {
        var configuration = ErpTestDatabase.Create();
        var session = new AccessErpUserAuthenticator(configuration).Authenticate("ana", "1234");
        var repository = new AccessErpProductSearchRepository(configuration, session);
        // Text search is expected to match regardless of case, since COMP matches lowercase
        // descriptions, and to return these two in this order.
        Assert.Equal(["Ibuprofeno 400 mg comprimidos", "Paracetamol 500 mg comprimidos"],
            repository.FindText("COMP").Select(record => record.Description));
        // A secondary name can match as well; the single hit here is found through it.
        Assert.Equal("Água termal", Assert.Single(repository.FindText("Água")).SecondaryName);
        // The same session with WarehouseId 2, a record copy made with with, still finds products
        // 1 and 2. The ids are sorted because only the set is asserted.
        Assert.Equal([1, 2], new AccessErpProductSearchRepository(configuration with { WarehouseId = 2 }, session)
            .FindText("mg").Select(record => record.ProductId).OrderBy(id => id));

        // With an empty in-memory list, the exact barcode hit and its 850 gross price can only
        // come through the repository.
        var found = new ProductSearchService(repository).Search([], "5601234000011",
            [ProductSearchField.Barcode, ProductSearchField.InternalCode, ProductSearchField.Reference, ProductSearchField.Description]);
        Assert.Equal(ProductSearchMatch.Exact, found.Match);
        Assert.Equal(850m, Assert.Single(found.Products).GrossPrice);
    }

    /// <summary>
    /// Each case checks a right held directly by the user's own profile, with no supervisor
    /// involved.
    /// </summary>
    [Theory]
    [InlineData("ana", "1234", RestrictedOperation.ChangeQuantity, false)] // Permite 0
    [InlineData("ana", "1234", RestrictedOperation.ManualMemberCategory, false)] // restricted to manual entities
    [InlineData("marta", "gerente1", RestrictedOperation.ManualMemberCategory, true)]
    [InlineData("paulo", "chefe22", RestrictedOperation.ChangeQuantity, true)] // "Quantidade ; extra"
    [InlineData("paulo", "chefe22", RestrictedOperation.SellWithoutStock, false)] // RestringirSemStock
    [InlineData("marta", "gerente1", RestrictedOperation.SellWithoutStock, true)]
    [InlineData("marta", "gerente1", RestrictedOperation.ChangeUnitPrice, true)]
    [InlineData("admin", "admin2024", RestrictedOperation.OpenCashDrawer, false)]
    public void LinePermissionsFollowTheProfilesDocumentKeys(string login, string password, RestrictedOperation operation, bool allowed)
    {
        var configuration = ErpTestDatabase.Create();
        Assert.Equal(allowed, new AccessErpMiniLinePermissionReader(configuration).CanPerformDirect(
            Operator(configuration, login, password), operation));
    }

    [Fact]
    public void UnknownDocumentTypeGrantsNothing()
    {
        var configuration = ErpTestDatabase.Create();
        var reader = new AccessErpMiniLinePermissionReader(configuration);
        var manager = Operator(configuration, "marta", "gerente1");
        Assert.True(reader.CanAuthorize(manager, RestrictedOperation.Discount));
        // UseDocumentType changes the reader's state: after switching to an unknown type, a right
        // granted a moment earlier is denied.
        reader.UseDocumentType(-999);
        Assert.False(reader.CanAuthorize(manager, RestrictedOperation.Discount));
    }

    [Fact]
    public void EligibleSupervisorsAreAboveTheRequesterInItsSubUnitOrManagers()
    {
        var configuration = ErpTestDatabase.Create();
        var reader = new AccessErpMiniLinePermissionReader(configuration);
        // Each cashier gets its own sub-unit supervisor first, followed by the same two higher
        // logins. A supervisor asking for a withdrawal gets only those two.
        Assert.Equal(["paulo", "marta", "admin"], reader.ReadEligibleSupervisors(
            Operator(configuration, "ana", "1234"), RestrictedOperation.RemoveProduct).Select(user => user.LoginName));
        Assert.Equal(["luisa", "marta", "admin"], reader.ReadEligibleSupervisors(
            Operator(configuration, "joao", "4321"), RestrictedOperation.RemoveProduct).Select(user => user.LoginName));
        Assert.Equal(["marta", "admin"], reader.ReadEligibleSupervisors(
            Operator(configuration, "paulo", "chefe22"), RestrictedOperation.CashWithdrawal).Select(user => user.LoginName));
    }

    [Fact]
    public void SupervisorApprovalChecksTheErpCredentialsAndIsAudited()
    {
        var configuration = ErpTestDatabase.Create();
        // The audit file sits in the company folder beside the database, and it is reread from
        // disk further down through a new store.
        string audit = Path.Combine(Path.GetDirectoryName(configuration.DatabasePath)!, "empresa-1", "authorization-audit.json");
        var service = new SupervisorAuthorizationService(new ErpSupervisorCredentialValidator(configuration),
            new JsonAuthorizationAuditStore(audit), new AccessErpMiniLinePermissionReader(configuration));
        var requester = Operator(configuration, "ana", "1234");
        AuthorizationContext context = new(requester, RestrictedOperation.Discount, "Cliente habitual", 2);

        // The login is expected to match after trimming and regardless of case, while the password
        // is compared exactly.
        var granted = service.Authorize(context, new(" Marta ", "gerente1"));
        Assert.True(granted.Granted);
        Assert.Equal("Marta Lopes", granted.Supervisor!.DisplayName);
        Assert.False(service.Authorize(context, new("marta", "GERENTE1")).Granted);
        // Valid credentials are not enough on their own: the supervisor also needs the discount
        // right.
        Assert.False(service.Authorize(context, new("paulo", "chefe22")).Granted); // no discount right

        var entries = new JsonAuthorizationAuditStore(audit).ReadAll();
        // Every attempt is audited in order, granted or not, and a credential failure records its
        // own message.
        Assert.Equal([true, false, false], entries.Select(entry => entry.Granted));
        Assert.Equal("Credenciais do supervisor inválidas.", entries[1].Message);
    }

    [Fact]
    public void CashWithdrawalsAreKeptInTheCompanyFile()
    {
        // A fresh temporary folder for each run; the store is created for company 1.
        string file = Path.Combine(Path.GetTempPath(), $"zenvitor-{Guid.NewGuid():N}", "sangrias.json");
        MiniOperator cashier = new(3, "ana", "Ana Domingos", 1, 1, 3, "Caixa"), manager = new(2, "marta", "Marta Lopes", 3, 1, 2, "Gerência");
        var receipt = new CashWithdrawalService(new JsonCashWithdrawalStore(1, file)).Record(new(15000m, " Depósito ", 7, cashier, manager));
        // A second store over the same file reads back a receipt equal to the returned one, so all
        // its fields survive the JSON round trip.
        Assert.Equal(receipt, Assert.Single(new JsonCashWithdrawalStore(1, file).ReadAll()));
        Assert.Equal("Depósito", receipt.Reason);
    }

    [Fact]
    public void ParticipationConfigurationIsKeptEncrypted()
    {
        string root = Path.Combine(Path.GetTempPath(), $"zenvitor-{Guid.NewGuid():N}");
        // Company 1 under a fresh root; the data file is expected at
        // empresa-1/comparticipacoes.dat.
        var store = new EncryptedParticipationConfigurationStore(1, root);
        store.SaveEntity(new() { EntityId = 40, EntityName = "Seguradora Kwanza", AssociatedDocumentTypeId = -101, UsesApi = true, ExternalCode = "SK01" });
        store.SaveEntity(new() { EntityId = 41, EntityName = "ENSA Saúde", AssociatedDocumentTypeId = -101 });
        var station = store.ReadStation();
        station.AllowedEntityIds.Add(40);
        station.CredentialsByEntity[40] = new() { Endpoint = "http://127.0.0.1:9/", ApiKey = "chave-secreta" };
        store.SaveStation(station);
        // Removing 41 after the station save must leave only entity 40 when the store is reopened.
        store.RemoveEntity(41);

        var reopened = new EncryptedParticipationConfigurationStore(1, root);
        Assert.Equal("SK01", Assert.Single(reopened.ReadEntities()).ExternalCode);
        Assert.True(reopened.ReadStation().Allows(40));
        Assert.Equal("chave-secreta", reopened.ReadStation().CredentialsByEntity[40].ApiKey);
        // The API key can be read back through the store but does not appear in the file's text.
        Assert.DoesNotContain("chave-secreta", File.ReadAllText(Path.Combine(root, "empresa-1", "comparticipacoes.dat")));
        // Saving an entity without an associated document type is refused.
        Assert.Throws<InvalidDataException>(() => store.SaveEntity(new() { EntityId = 42, EntityName = "Sem documento" }));
        // Company 2 under the same root sees none of company 1's entities.
        Assert.Empty(new EncryptedParticipationConfigurationStore(2, root).ReadEntities());
    }
}
