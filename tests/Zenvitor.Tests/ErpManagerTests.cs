/*
 * Runs the ERP managers end to end. A till is built over the ERP catalogue, sales are closed and
 * issued through the fiscal writer, and the results are read back through the managers or through
 * raw SQL via Scalar. Till, Sell and Scalar are shared by the tests. Sell must get the sale
 * service and user that Till made for the same configuration. Each test starts from
 * ErpTestDatabase.Create, so no database state carries over between tests.
 */
using System.Data.Odbc;
using System.Diagnostics;
using Xunit;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;

namespace Zenvitor.Tests;

/// <summary>The ERP managers and readers Program hands the main form, against the stand-in ERP.</summary>
[Collection(ErpTestDatabase.Collection)]
public class ErpManagerTests
{
    /// <summary>
    /// Its room and table ids match the room passed in Till and the table id given to
    /// MiniSaleService, so the sale and the issued document refer to the same counter.
    /// </summary>
    private static readonly DiningTable Counter = new() { Id = -20001, RoomId = -20001, RoomName = "POS Farmácia", Name = "Balcão" };

    /// <summary>
    /// Signs in as marta and lays the ERP catalogue over a JSON store in the database's own folder,
    /// so each fresh database also gets its own sales file.
    /// </summary>
    private static (MiniSaleService Sale, ErpUserSession User) Till(ZenvitorErpConfiguration configuration)
    {
        var user = new AccessErpUserAuthenticator(configuration).Authenticate("marta", "gerente1");
        var repository = new ErpCatalogOverlayRepository(new JsonPosRepository(Path.Combine(Path.GetDirectoryName(configuration.DatabasePath)!, "vendas.json"), false),
            new AccessErpCatalogReader(configuration, user, false), [new Room { Id = -20001, Name = "POS Farmácia" }], [Counter]);
        return (new MiniSaleService(new PosService(repository), new MiniSettings(), -20001), user);
    }

    /// <summary>Closes the till's sale in cash as MainForm does, on the shift when one is given.</summary>
    private static ErpFiscalIssueResult Sell(ZenvitorErpConfiguration configuration, MiniSaleService sale, ErpUserSession user,
        ErpShiftSummary? shift, decimal received, params (int Product, decimal Quantity)[] lines)
    {
        var account = sale.BeginSale();
        // The shift context is set before any line is added. Passing null leaves the sale outside
        // any shift, which the shift test uses to show such sales are not counted.
        if (shift is not null) sale.SetOperationalContext(shift.Id, shift.RegisterTypeId, shift.RegisterName, user.Id, user.DisplayName, user.Level);
        foreach (var (product, quantity) in lines) sale.AddProduct(product, quantity);
        // The due total is read after all lines are added. A single payment in the first listed
        // method takes the whole amount received, so any excess becomes change.
        var settlement = new PaymentSettlement { DocumentTotal = account.Total };
        settlement.Add(sale.PaymentMethods.First(), received);
        var request = new CloseAccountRequest { CustomerName = "Consumidor final", CustomerTaxId = "999999999", SalesDocumentTypeId = -102, Settlement = settlement };
        sale.ValidateClose(request);
        // Issue reads CurrentAccount, so it has to run before FinishLocal.
        var issued = new AccessErpFiscalDocumentWriter(configuration).Issue(sale.CurrentAccount!, request, sale.SalesDocumentTypes.First(type => type.Id == -102), Counter, user);
        sale.FinishLocal(request);
        return issued;
    }

    private static decimal Scalar(ZenvitorErpConfiguration configuration, string sql)
    {
        // Opens with false, the mode the read-only test contrasts with true. The result is
        // converted to decimal, which is why counts are compared as 1m or 6m.
        using var connection = AccessOdbcConnectionFactory.Open(configuration, false);
        using var command = new OdbcCommand(sql, connection);
        return Convert.ToDecimal(command.ExecuteScalar());
    }

    [Fact]
    public void ShiftOpensTakesTheCashOfItsSalesAndClosesWithTheCountedDifference()
    {
        var configuration = ErpTestDatabase.Create();
        var (sale, user) = Till(configuration);
        var operations = new AccessErpOperationsManager(configuration);
        Assert.Equal([(1, "Caixa 1"), (3, "Caixa 2")], operations.ReadCashRegisterTypes().Select(type => (type.Id, type.Name)));
        Assert.Equal(1, operations.ReadWorkstationCashRegisterTypeId());
        // Before any shift is opened, none is found for sales.
        Assert.Null(operations.ReadOpenShiftForSales(true));

        // Opens register type 3 with a 5000 opening balance. A second open while this one is still
        // open is refused, with a message naming the open shift's id.
        var opened = operations.OpenShift(user, 3, 5000m);
        Assert.Equal((3, "Caixa 2", 5000m, false), (opened.RegisterTypeId, opened.RegisterName, opened.OpeningBalance, opened.Closed));
        Assert.Contains($"#{opened.Id}", Assert.Throws<InvalidOperationException>(() => operations.OpenShift(user, 1, 0m)).Message);
        var sold = Sell(configuration, sale, user, opened, 1000m, (1, 1m));
        Sell(configuration, sale, user, null, 2000m, (2, 1m)); // on no shift

        // Only the first sale counts here: 1000 received for product 1 at 850 leaves 150 change,
        // so 850 is taken. The 2000 sale made on no shift is left out.
        var shift = operations.ReadOpenShiftForSales(true)!;
        Assert.Equal((opened.Id, 850m), (shift.Id, shift.CashTotal)); // 1000 received, 150 change
        // With false the same open shift is returned, but its CashTotal is 0.
        Assert.Equal(0m, operations.ReadOpenShiftForSales(false)!.CashTotal);
        // The shift lists only its own sale, as one cash movement for the full 1000 received.
        Assert.Equal([(sold.DocumentNumber, "Numerário", 1000m)], operations.ReadShiftMovements(shift.Id).Select(move => (move.DocumentNumber, move.PaymentMethod, move.Amount)));

        // Expected cash is the 5000 opening plus the 850 taken, 5850. Counting 5800 gives a
        // difference of -50.
        var closed = operations.CloseShift(user, shift.Id, 5800m);
        Assert.Equal((true, 5800m, -50m), (closed.Closed, closed.CountedCash, closed.Difference));
        Assert.Null(operations.ReadOpenShiftForSales(true));
        // A closed shift cannot be closed again, even with the expected 5850.
        Assert.Throws<InvalidOperationException>(() => operations.CloseShift(user, shift.Id, 5850m));
        Assert.Throws<InvalidOperationException>(() => operations.OpenShift(user, 4, 0m)); // an inactive register
    }

    [Fact]
    public void SettingsComeFromTheCompanyAndTheWorkstationsOwnSavedOnes()
    {
        var configuration = ErpTestDatabase.Create();
        var manager = new AccessErpPosSettingsManager(configuration);
        var settings = manager.Read();
        // With no saved workstation values the read gives these defaults: sales document -102,
        // reports directory "Relatorios", online ordering off with a 30-second poll, and the scale
        // at 9600 baud.
        Assert.Equal((-102, "Relatorios", false, 30, 9600), (settings.SalesDocumentId, settings.Printing.ReportsDirectory,
            settings.OnlineOrdering.Enabled, settings.OnlineOrdering.PollSeconds, settings.Scale.BaudRate));
        // Document -102 is listed as FR with no printer assigned.
        Assert.Contains(new ErpDocumentPrintSetting(-102, "FR", "Factura/Recibo", ""), settings.Documents);

        // Saves a copy changed with a with expression, then reads it back to check each changed
        // value and that the sales document is unchanged.
        manager.Save(settings with
        {
            ConsultationPrinter = "Balcao", Scanner = new(true, "/dev/ttyS1", 19200), Documents = [new(-102, "FR", "Factura/Recibo", "Talao")],
            OnlineOrdering = settings.OnlineOrdering with { Enabled = true, ApiUrl = "http://127.0.0.1:8090/" }
        });
        var saved = manager.Read();
        Assert.Equal(("Balcao", new ErpSerialDeviceSettings(true, "/dev/ttyS1", 19200), "Talao", "http://127.0.0.1:8090/", -102),
            (saved.ConsultationPrinter, saved.Scanner, saved.Documents.Single(document => document.Id == -102).PrinterName,
                saved.OnlineOrdering.ApiUrl, saved.SalesDocumentId));
        Assert.Equal(6m, Scalar(configuration, "SELECT COUNT(*) FROM POS_CONFIGURACAO WHERE POSTO=''")); // the company's stay as they were
        manager.Save(saved);
        // Saving the same settings a second time still leaves a single ImpressoraConsulta row, so
        // repeated saves do not add rows.
        Assert.Equal(1m, Scalar(configuration, "SELECT COUNT(*) FROM POS_CONFIGURACAO WHERE CHAVE='ImpressoraConsulta'"));

        // Alias and name are read by user id from the connection string alone. User 1 gives a null
        // alias and user 99 gives a null name.
        Assert.Equal(("ADOMINGOS", "Ana Domingos"), (AccessErpPosSettingsManager.ReadUserAlias(configuration.ErpConnectionString, 3),
            AccessErpPosSettingsManager.ReadUserName(configuration.ErpConnectionString, 3)));
        Assert.Null(AccessErpPosSettingsManager.ReadUserAlias(configuration.ErpConnectionString, 1));
        Assert.Null(AccessErpPosSettingsManager.ReadUserName(configuration.ErpConnectionString, 99));
    }

    [Fact]
    public void ScaleWeightIsReadFromItsSerialPort()
    {
        var configuration = ErpTestDatabase.Create();
        string port = Path.Combine(Path.GetDirectoryName(configuration.DatabasePath)!, "balanca");
        // Starts a helper process that serves the weight 1.250 on a port file inside the
        // database's folder.
        using var scale = Process.Start(new ProcessStartInfo(Path.Combine(StandIns.Root, "stubs", "scale", "scale"), $"\"{port}\" 1.250") { UseShellExecute = false })!;
        try
        {
            // Waits at most 50 × 100 ms, five seconds in all, for the port file to appear before
            // reading from it.
            for (int attempt = 0; attempt < 50 && !File.Exists(port); attempt++) Thread.Sleep(100);
            var manager = new AccessErpPosSettingsManager(configuration);
            Assert.Equal(1.250m, manager.ReadScaleWeight(new(true, port, 9600)));
            // A settings entry with an empty port name is refused rather than read.
            Assert.Throws<InvalidOperationException>(() => manager.ReadScaleWeight(new(true, "", 9600)));
        }
        finally { scale.Kill(); }
    }

    [Fact]
    public void CustomersAreSearchedAmongTheActiveOnes()
    {
        var customers = new AccessErpCustomerManager(ErpTestDatabase.Create());
        // The query is trimmed and matched regardless of case, so " neto " finds customer 1.
        Assert.Equal([(1, "C0001", "004512378LA041", "+244923456789")],
            customers.Search(" neto ", 200).Select(customer => (customer.Id, customer.Code, customer.TaxId, customer.Phone)));
        Assert.Equal([2, 3, 1, 4], customers.Search("", 200).Select(customer => customer.Id)); // by name; no supplier, no inactive
        // The second argument caps the count: 2 keeps the first two of the name-ordered list.
        Assert.Equal([2, 3], customers.Search("", 2).Select(customer => customer.Id));
        Assert.Equal("Seguradora Kwanza, SA", customers.Read(4).Name);
        // Read refuses id 5, which the full search above also leaves out.
        Assert.Throws<InvalidOperationException>(() => customers.Read(5));
    }

    [Theory]
    [InlineData(1, 850, 450, "BL", 0.5, 45, "CP")]
    [InlineData(2, 900, 480, "BL", 0.5, 0, "CP")]
    public void PriceLevelsComeFromTheList(int list, decimal price1, decimal price2, string unit2, decimal factor2, decimal price3, string unit3)
    {
        // Reads product 1 in the chosen list. The first level is CX, and the other two levels
        // carry their own units and factors, 0.5 for BL and 0.05 for CP, in both lists. List 2 has
        // no third-level price, so it reads 0.
        var price = new AccessErpPriceListManager(ErpTestDatabase.Create()).ReadProductPrice(1, list, 3);
        Assert.Equal((price1, "CX", price2, unit2, factor2, price3, unit3, 0.05m),
            (price.GrossPrice1, price.Unit1, price.GrossPrice2, price.Unit2, price.Factor2, price.GrossPrice3, price.Unit3, price.Factor3));
    }

    [Fact]
    public void AProductWithoutPriceInTheListIsRefused() =>
        Assert.Throws<InvalidOperationException>(() => new AccessErpPriceListManager(ErpTestDatabase.Create()).ReadProductPrice(3, 2, 3));

    [Fact]
    public void ReportCatalogueIsReadAndItsQueriesRunWithTheChosenValues()
    {
        var configuration = ErpTestDatabase.Create();
        var reader = new AccessErpExtraReportReader(configuration);
        var catalog = reader.ReadCatalog();
        // The catalogue comes back in this order, and only MapaCaixa is marked as a Crystal
        // report.
        Assert.Equal([("RelatorioVendasDiarias", ExtraReportCategory.Day, false), ("MapaCaixa", ExtraReportCategory.Day, true),
                ("RelatorioVendasArtigo", ExtraReportCategory.Month, false), ("StockArmazem", ExtraReportCategory.Other, false)],
            catalog.Select(report => (report.Key, report.Category, report.IsCrystalReport)));

        var parameters = new ExtraReportParameters(new DateTime(2026, 3, 1), new DateTime(2026, 3, 5), 1, 2, 2, 1);
        // StockArmazem runs as SQL with the chosen values, and its rows come back with MED-002
        // before MED-001.
        var stock = reader.ExecuteQuery(catalog.Single(report => report.Key == "StockArmazem"), parameters);
        Assert.Equal([("MED-002", 10d), ("MED-001", 30d)], stock.Rows.Cast<System.Data.DataRow>().Select(row => ((string)row["Codigo"], Convert.ToDouble(row["Stock"]))));
        // For a Crystal filter the placeholders are substituted instead: the two dates become a
        // Date(2026,3,1) to Date(2026,3,5) range, and the register placeholder becomes 1.
        Assert.Equal("{FACTURAS.DATA} in Date(2026,3,1) to Date(2026,3,5) and {FACTURAS.CAIXA_TIPO_ID} = 1",
            AccessErpExtraReportReader.SubstituteCrystalParameters(catalog.Single(report => report.Key == "MapaCaixa").FilterOrSql, parameters));
        // A Crystal report cannot be run as a query.
        Assert.Throws<InvalidOperationException>(() => reader.ExecuteQuery(catalog.Single(report => report.IsCrystalReport), parameters));
        // An unknown placeholder such as {?Cliente} is refused, and the message names it.
        Assert.Contains("{?Cliente}", Assert.Throws<InvalidOperationException>(() => reader.ExecuteQuery(
            catalog[0] with { FilterOrSql = "SELECT NOME FROM TERCEIROS WHERE ID={?Cliente}" }, parameters)).Message);
    }

    [Fact]
    public void IssuedDocumentIsReadAsPrintedAndCountsInTheDaysFigures()
    {
        var configuration = ErpTestDatabase.Create();
        var (sale, user) = Till(configuration);
        sale.BeginSale();
        // Product 3 is added and removed before the sale is issued; the printed lines below show
        // only the two products sold.
        sale.RemoveLine(sale.AddProduct(3).Id);
        var issued = Sell(configuration, sale, user, null, 5000m, (1, 2m), (4, 1m));
        var reports = new AccessErpReportReader(configuration);

        var document = reports.ReadDocument(issued.DocumentId);
        Assert.Equal((issued.DocumentNumber, "FR", "Marta Lopes", "Farmácia Central, Lda", issued.FiscalHash, false),
            (document.Number, document.TypeCode, document.OperatorName, document.Company.Name, document.Hash, document.Cancelled));
        Assert.Equal([("A0001", 2m, 1700m), ("A0004", 1m, 1140m)], document.Lines.Select(line => (line.Code, line.Quantity, line.Total)));
        // Product 1's 1700 carries no VAT. Product 4's 1140 includes 14%, which splits into a 1000
        // base and 140 VAT.
        Assert.Equal([(0m, 1700m, 0m), (14m, 1000m, 140m)], document.VatSummary.Select(vat => (vat.Rate, vat.Base, vat.Vat)));
        // The total is 1700 + 1140 = 2840, and the change is 5000 − 2840 = 2160.
        Assert.Equal((2840m, 140m, 5000m, 2160m), (document.Total, document.VatTotal, document.Payments.Single().Amount, document.Change));

        var day = reports.ReadDayFigures(DateTime.Today);
        // Cash counts the 2840 document total, not the 5000 handed over.
        Assert.Equal((1, 2840m, 140m, 2840m), (day.Documents, day.Total, day.VatTotal, day.Cash));
        Assert.Equal([issued.DocumentId], reports.ReadDocuments(DateTime.Today).Select(summary => summary.Id));
        // A day with no documents gives an empty list, and an unknown id such as 999 is refused.
        Assert.Empty(reports.ReadDocuments(DateTime.Today.AddDays(-1)));
        Assert.Throws<InvalidOperationException>(() => reports.ReadDocument(999));
    }

    [Fact]
    public void CancellingADocumentReturnsItsStockAndTakesItOutOfTheFigures()
    {
        var configuration = ErpTestDatabase.Create();
        var (sale, user) = Till(configuration);
        // Three units of product 1 at 850 are paid exactly, 2550.
        var issued = Sell(configuration, sale, user, null, 2550m, (1, 3m));
        var creditable = new AccessErpCreditNoteManager(configuration).ReadCreditableLines(issued.DocumentId);
        Assert.Equal([(1, 3m, 850m)], creditable.Select(line => (line.ProductId, line.Quantity, line.UnitGrossPrice)));

        var documents = new AccessErpDocumentOperationsManager(configuration);
        // A blank reason is refused.
        Assert.Throws<InvalidOperationException>(() => documents.Cancel(issued.DocumentId, user, " "));
        documents.Cancel(issued.DocumentId, user, "Erro de registo");
        // Cancelling puts the three units back, so stock returns to 120.
        Assert.Equal(120m, Scalar(configuration, "SELECT STOCK FROM PRODUTOS_SUBUNIDADE WHERE PRODUTO_ID=1 AND SUB_UNIDADE_ID=1"));
        Assert.Equal(0, new AccessErpReportReader(configuration).ReadDayFigures(DateTime.Today).Documents);
        Assert.Contains("já está anulado", Assert.Throws<InvalidOperationException>(() => documents.Cancel(issued.DocumentId, user, "De novo")).Message);
        // Once cancelled, the document no longer offers lines to credit.
        Assert.Throws<InvalidOperationException>(() => new AccessErpCreditNoteManager(configuration).ReadCreditableLines(issued.DocumentId));
    }

    [Fact]
    public void ProductIsCreatedAndEditedWithItsPriceAndCodesStayUnique()
    {
        var configuration = ErpTestDatabase.Create();
        var products = new AccessErpProductManager(configuration);
        // Id 0 creates a new product, and Save returns its new id.
        int id = products.Save(new ErpProduct(0, "MED-010", "Vitamina C 1000 mg", "", "VITC", "5601234000110", "CX", 3, 1500m, 0m, true, false));
        Assert.Equal(("Vitamina C 1000 mg", 1500m, 3), (products.Read(id).Name, products.Read(id).Price, products.Read(id).VatId));
        products.Save(products.Read(id) with { Price = 1600m, Name = "Vitamina C 1 g" });
        // Searching for the lowercase word finds the renamed product with its new price.
        Assert.Equal([(id, 1600m)], products.Search("vitamina").Select(product => (product.Id, product.Price)));
        // Reusing an existing code is refused, and the message names the product that already
        // holds it.
        Assert.Contains("Paracetamol", Assert.Throws<InvalidOperationException>(() => products.Save(products.Read(id) with { Code = "MED-001" })).Message);
    }

    [Fact]
    public void OnlineOrderStockIsTheShopsCurrentStock() =>
        Assert.Equal(new Dictionary<int, decimal> { [1] = 120m, [6] = 0m },
            new AccessErpOnlineOrderStockReader(ErpTestDatabase.Create()).ReadCurrentStock([new Product { Id = 1 }, new Product { Id = 6 }, new Product { Id = 1 }]));

    [Fact]
    public void WorkstationIsRefusedWithoutAnErpLicence()
    {
        var configuration = ErpTestDatabase.Create();
        // Registering the workstation fails without a licence, and no row is added to
        // LICENCA_POSTOS.
        Assert.Contains("licença", Assert.Throws<InvalidOperationException>(new AccessErpLicenseValidator(configuration).EnsureCurrentWorkstationRegistered).Message);
        Assert.Equal(0m, Scalar(configuration, "SELECT COUNT(*) FROM LICENCA_POSTOS"));
    }
}
