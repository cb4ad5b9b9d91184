/*
 * Reads the catalogue, product lookups, ticket storage and POS permissions from the ERP database
 * that ErpTestDatabase.Create prepares, signing in as different users so that their profiles'
 * differences show. SignIn yields the session that each reader works under. The tests check which
 * products, payment methods and document types each profile sees, and that warehouse choice
 * changes prices. They also check that tickets persist in a local file while products come from
 * the ERP, and how permission keys are matched.
 */
using Xunit;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.Tests;

[Collection(ErpTestDatabase.Collection)]
public class ErpCatalogTests
{
    private static ErpUserSession SignIn(ZenvitorErpConfiguration configuration, string login, string password) =>
        new AccessErpUserAuthenticator(configuration).Authenticate(login, password);

    [Fact]
    public void CatalogueHoldsTheWarehouseProductsAndTheProfilesDocuments()
    {
        var configuration = ErpTestDatabase.Create();
        // This profile sees product 8 even though it is unavailable, and only the FR document
        // type.
        var catalog = new AccessErpCatalogReader(configuration, SignIn(configuration, "ana", "1234")).Read();

        var paracetamol = catalog.Products.Single(product => product.Id == 1);
        Assert.Equal(("MED-001", "A0001", "Paracetamol 500 mg comprimidos", "CX", 850m, 0m, 120m, "15601234000018"),
            (paracetamol.Code, paracetamol.LegacyKey, paracetamol.Name, paracetamol.Unit, paracetamol.GrossPrice,
                paracetamol.VatRate, paracetamol.Stock, paracetamol.WholesaleBarcode));
        var alcohol = catalog.Products.Single(product => product.Name == "Álcool etílico 70% 250 ml");
        // A taxed product carries its VAT rate alongside its gross price.
        Assert.Equal((14m, 1140m), (alcohol.VatRate, alcohol.GrossPrice));
        Assert.False(catalog.Products.Single(product => product.Id == 7).ControlsStock);
        Assert.False(catalog.Products.Single(product => product.Id == 8).IsAvailable);
        Assert.DoesNotContain(catalog.Products, product => product.Id == 9); // no designation
        Assert.Equal(["Numerário", "Multicaixa", "Transferência bancária"], catalog.PaymentMethods.Select(method => method.DisplayName));
        var document = Assert.Single(catalog.SalesDocumentTypes);
        Assert.Equal((-102, "FR", true, false), (document.Id, document.Abbreviation, document.PaymentRequired, document.IsCurrentAccount));

        // With this profile and the extra false argument, FR and FT are both offered and product 8
        // is left out.
        var manager = new AccessErpCatalogReader(configuration, SignIn(configuration, "marta", "gerente1"), false).Read();
        Assert.Equal(["FR", "FT"], manager.SalesDocumentTypes.Select(type => type.Abbreviation));
        Assert.DoesNotContain(manager.Products, product => product.Id == 8);
    }

    [Fact]
    public void ProductsByIdsComeFromTheConfiguredWarehouse()
    {
        // Warehouse 2 has its own prices, so product 1 costs 900 there instead of 850.
        var configuration = ErpTestDatabase.Create() with { WarehouseId = 2 };
        var reader = new AccessErpCatalogReader(configuration, SignIn(configuration, "joao", "4321"));
        // Products may come back in any order, hence the sort; id 3 yields no product.
        Assert.Equal([(1, 900m), (2, 1300m)], reader.ReadProductsByIds([2, 1, 3]).Select(product => (product.Id, product.GrossPrice)).OrderBy(pair => pair.Id));
        Assert.Empty(reader.ReadProductsByIds([]));
    }

    [Fact]
    public void TicketsStayInTheLocalFileUnderTheErpCatalogue()
    {
        var configuration = ErpTestDatabase.Create();
        var session = SignIn(configuration, "ana", "1234");
        string file = Path.Combine(Path.GetDirectoryName(configuration.DatabasePath)!, "vendas", "empresa-1.json");
        // Each call builds a new overlay over the same JSON file, so the second PosService sees
        // only what the first one saved.
        ErpCatalogOverlayRepository Repository() => new(new JsonPosRepository(file, false),
            new AccessErpCatalogReader(configuration, session, false), [new Room { Id = -20001, Name = "POS Farmácia" }],
            [new DiningTable { Id = -20001, RoomId = -20001, Name = "Balcão" }]);

        var sale = new PosService(Repository());
        var account = sale.CreateAccount(-20001);
        sale.AddProductQuantity(account.Id, 1, 2m);
        // The file keeps the ticket but no products, because the catalogue stays in the ERP.
        Assert.Empty(new JsonPosRepository(file, false).Load().Products);

        var reopened = new PosService(Repository());
        var line = Assert.Single(reopened.GetOpenAccounts(-20001).Single().Lines);
        // The reopened line keeps product 1's price and description.
        Assert.Equal((1, 2m, 850m, "Paracetamol 500 mg comprimidos"), (line.ProductId, line.Quantity, line.UnitGrossPrice, line.Description));
        Assert.Equal(7, reopened.Products.Count);
        Assert.Single(reopened.SalesDocumentTypes);
    }

    [Fact]
    public void PermissionMapHoldsTheProfilesGrantedKeys()
    {
        var configuration = ErpTestDatabase.Create();
        var reader = new AccessErpPosPermissionReader(configuration);
        var manager = reader.Read(SignIn(configuration, "marta", "gerente1"));
        // "ft" in lower case still matches the FT document key.
        Assert.True(manager.Allows(GourmetPosFunction.DocumentType, "ft"));
        Assert.True(manager.AllowsArticle("view"));
        Assert.False(manager.AllowsArticle("edit"));
        Assert.True(manager.CanViewShiftMovements && manager.AllowsNavigation("RelatorioVendasDiarias"));

        var cashier = reader.Read(SignIn(configuration, "ana", "1234"));
        Assert.False(cashier.Allows(GourmetPosFunction.DocumentType, "FT"));
        Assert.False(cashier.AllowsNavigation("DocTipo;FR;quantidade")); // Permite 0
        // This profile may open a shift but not close one.
        Assert.True(cashier.CanOpenShift && !cashier.CanCloseShift);
    }
}
