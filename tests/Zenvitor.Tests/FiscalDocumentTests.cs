/*
 * Checks that the ERP fiscal writer turns till sales into documents. It covers per-type and
 * per-year numbering, totals, lines, payments, stock, the SHA-256 hash chain, co-payment
 * documents, rollback on failure and readiness checks. Till, Request and Close build a sale
 * service and a close request, then run ValidateClose, Issue and FinishLocal in that order; Rows
 * reads the results back with plain SQL. Each test starts from a fresh database.
 */
using System.Data.Odbc;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.Core;

namespace Zenvitor.Tests;

/// <summary>Issuing starts behind ValidateLicenseForDocumentClosing, as MainForm calls it once that passes.</summary>
[Collection(ErpTestDatabase.Collection)]
public class FiscalDocumentTests
{
    /// <summary>
    /// Its ids match the room passed in Till and the table id given to MiniSaleService.
    /// </summary>
    internal static readonly DiningTable Counter = new() { Id = -20001, RoomId = -20001, RoomName = "POS Farmácia", Name = "Balcão" };

    /// <summary>The till's sale service over the ERP catalogue, as Program builds it.</summary>
    internal static (MiniSaleService Sale, ErpUserSession User) Till(ZenvitorErpConfiguration configuration, string login, string password)
    {
        // Each login gets its own JSON file, so tests signing in as different users keep separate
        // local state.
        var user = new AccessErpUserAuthenticator(configuration).Authenticate(login, password);
        var repository = new ErpCatalogOverlayRepository(
            new JsonPosRepository(Path.Combine(Path.GetDirectoryName(configuration.DatabasePath)!, login + ".json"), false),
            new AccessErpCatalogReader(configuration, user, false), [new Room { Id = -20001, Name = "POS Farmácia" }], [Counter]);
        return (new MiniSaleService(new PosService(repository), new MiniSettings(), -20001), user);
    }

    /// <summary>
    /// Builds a single-payment request for the given due total, with the customer copied from the
    /// open account. The document type is picked by abbreviation, and Single throws if that
    /// abbreviation is absent or repeated.
    /// </summary>
    internal static CloseAccountRequest Request(MiniSaleService sale, string type, decimal due, decimal received)
    {
        var settlement = new PaymentSettlement { DocumentTotal = due };
        settlement.Add(sale.PaymentMethods.First(), received);
        var account = sale.CurrentAccount!;
        return new() { CustomerId = account.CustomerId, CustomerName = account.CustomerName, CustomerTaxId = account.CustomerTaxId,
            SalesDocumentTypeId = sale.SalesDocumentTypes.Single(value => value.Abbreviation == type).Id, Settlement = settlement };
    }

    internal static ErpFiscalIssueResult Close(AccessErpFiscalDocumentWriter writer, MiniSaleService sale, ErpUserSession user, CloseAccountRequest request)
    {
        // FinishLocal runs only after Issue returns, so a failing issue leaves the sale open.
        sale.ValidateClose(request);
        var issued = writer.Issue(sale.CurrentAccount!, request, sale.SalesDocumentTypes.Single(value => value.Id == request.SalesDocumentTypeId), Counter, user);
        sale.FinishLocal(request);
        return issued;
    }

    /// <summary>
    /// Also used to run DELETE statements, for which it returns an empty list.
    /// </summary>
    private static List<object[]> Rows(ZenvitorErpConfiguration configuration, string sql)
    {
        using var connection = AccessOdbcConnectionFactory.Open(configuration, false);
        using var command = new OdbcCommand(sql, connection);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(index => reader[index] switch
            {
                double value => (decimal)value, long value => (int)value, bool value => value ? 1 : 0, var value => value
            }).ToArray());
        return rows;
    }

    /// <summary>
    /// Recomputes a stored hash. It takes SHA-256 of the date, the date-time, the number, the total
    /// with two decimals and the previous hash, joined with ';' and encoded as Base64; the
    /// invariant culture fixes the decimal point.
    /// </summary>
    private static string Hash(DateTime entry, string number, decimal total, string previous) =>
        Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(
            $"{entry:yyyy-MM-dd};{entry.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)};{number};{total.ToString("0.00", CultureInfo.InvariantCulture)};{previous}")));

    [Fact]
    public void SaleIsIssuedWithItsLinesPaymentStockAndAChainedHash()
    {
        var configuration = ErpTestDatabase.Create();
        var (sale, user) = Till(configuration, "ana", "1234");
        var writer = new AccessErpFiscalDocumentWriter(configuration);
        sale.AddProduct(1, 2m);
        sale.AddProduct(4);
        sale.AddProduct(7);
        // Product 2 is added and removed, so it is stored as a removed line.
        sale.RemoveLine(sale.AddProduct(2).Id);
        // The three kept lines come to 1700 + 1140 + 500 = 3340, and 4000 received leaves 660
        // change.
        var request = Request(sale, "FR", 3340m, 4000m);
        // Kept in a variable so the same account can be issued twice before FinishLocal.
        var account = sale.CurrentAccount!;
        var first = writer.Issue(account, request, sale.SalesDocumentTypes.Single(), Counter, user);
        Assert.Equal(first, writer.Issue(account, request, sale.SalesDocumentTypes.Single(), Counter, user)); // a repeated close
        sale.FinishLocal(request);
        sale.AddProduct(1);
        // A second sale of one unit of product 1 at 850, paid exactly.
        var second = Close(writer, sale, user, Request(sale, "FR", 850m, 850m));

        int year = DateTime.Today.Year;
        // Numbers count per type and year from 1, so the two FR documents are /1 and /2.
        Assert.Equal([$"FR A{year}/1", $"FR A{year}/2"], new[] { first, second }.Select(issued => issued.DocumentNumber));
        var header = Rows(configuration, $"SELECT TOTAL,TOTAL_ILIQUIDO,TOTAL_IVA,TOTAL_PAGO,TROCO,VALOR_PENDENTE,LINHAS,LINHAS_REMOVIDAS,CLIENTE_NOME,UTILIZADOR_ID FROM FACTURAS WHERE ID={first.DocumentId}").Single();
        // 201.4 VAT leaves 3340 − 201.4 = 3138.6 net. LINHAS counts the 3 kept lines and
        // LINHAS_REMOVIDAS the removed one, and nothing is pending.
        Assert.Equal(new object[] { 3340m, 3138.6m, 201.4m, 3340m, 660m, 0m, 1 + 2, 1, "Consumidor final", user.Id }, header);
        // The removed line is still stored, with REMOVIDA 1 and its 1250 total.
        Assert.Equal([[1, 2m, 1700m, 0], [4, 1m, 1140m, 0], [7, 1m, 500m, 0], [2, 1m, 1250m, 1]],
            Rows(configuration, $"SELECT PRODUTO_ID,QUANTIDADE,TOTAL,REMOVIDA FROM FACTURAS_LINHAS WHERE FACTURA_ID={first.DocumentId} ORDER BY LINHA"));
        // The payment row records the 4000 received, not the 3340 due.
        Assert.Equal([[1, 4000m]], Rows(configuration, $"SELECT FORMA_PAGAMENTO_ID,VALOR FROM FACTURAS_PAGAMENTOS WHERE FACTURA_ID={first.DocumentId}"));
        // Removed and service lines move no stock.
        Assert.Equal([[1, 117m], [2, 60m], [4, 39m], [7, 0m]],
            Rows(configuration, "SELECT PRODUTO_ID,STOCK FROM PRODUTOS_SUBUNIDADE WHERE SUB_UNIDADE_ID=1 AND PRODUTO_ID IN (1,2,4,7) ORDER BY PRODUTO_ID"));

        // Reading in id order lets each hash be checked against one recomputed from the previous
        // document's hash, starting from an empty string.
        var stored = Rows(configuration, "SELECT DATA_SISTEMA,DOCUMENTO,TOTAL,HASH FROM FACTURAS ORDER BY ID");
        string previous = "";
        foreach (var row in stored)
        {
            Assert.Equal(Hash((DateTime)row[0], (string)row[1], (decimal)row[2], previous), row[3]);
            previous = (string)row[3];
        }
        // The hashes Issue returned are the ones stored.
        Assert.Equal([first.FiscalHash, second.FiscalHash], stored.Select(row => row[3]));
    }

    [Fact]
    public void CoPaymentMovesTheEntitysPartToItsOwnDocumentThroughACreditNote()
    {
        var configuration = ErpTestDatabase.Create();
        var (sale, user) = Till(configuration, "marta", "gerente1");
        var writer = new AccessErpFiscalDocumentWriter(configuration);
        sale.AddProduct(1, 2m);
        sale.AddProduct(4);
        var allocation = new ParticipationAllocation { EntityId = 50, EntityName = "ENSA Seguros", EntityTaxId = "5410000123", Amount = 1000m, DocumentTypeId = -101, AuthorizationCode = "AUT-77" };
        sale.SetParticipation(allocation);
        var account = sale.CurrentAccount!;
        // The lines total 2840, but the 1000 allocated to the entity leaves 1840 for the customer,
        // who hands over 2000.
        var main = Close(writer, sale, user, Request(sale, "FR", 1840m, 2000m));
        var credit = writer.IssueParticipationCreditNote(main.DocumentId, account, allocation, "", Counter, user);
        // The entity's document is a single 1000 line with SuppressStockMovement, so it moves no
        // stock. Its id comes from the allocation.
        var companion = new Account { Id = allocation.CompanionAccountId, CustomerId = 50, CustomerName = "ENSA Seguros",
            Lines = [new OrderLine { Code = "SCX", Quantity = 1, Description = "Comparticipação de " + main.DocumentNumber, UnitGrossPrice = 1000m, SuppressStockMovement = true }] };
        var entity = writer.Issue(companion, new CloseAccountRequest { CustomerId = 50, CustomerName = "ENSA Seguros", CustomerTaxId = "5410000123",
            SalesDocumentTypeId = -101, Settlement = new PaymentSettlement { DocumentTotal = 1000m } }, sale.SalesDocumentTypes.Single(type => type.Id == -101), Counter, user);
        writer.LinkParticipation(main.DocumentId, credit.DocumentId, entity.DocumentId, allocation);
        // Linking a second time still leaves one participation row, as the last query shows.
        writer.LinkParticipation(main.DocumentId, credit.DocumentId, entity.DocumentId, allocation);

        int year = DateTime.Today.Year;
        // Each document type keeps its own numbering, so FR, NC and FT each start at 1.
        Assert.Equal([$"FR A{year}/1", $"NC A{year}/1", $"FT A{year}/1"], new[] { main, credit, entity }.Select(issued => issued.DocumentNumber));
        // The customer paid 1840; the credit note settles the 1000 left, which the entity now owes.
        Assert.Equal([[main.DocumentId, 2840m, 1840m, 0m, 0, "Consumidor final"], [credit.DocumentId, 1000m, 0m, 0m, main.DocumentId, "Consumidor final"],
                [entity.DocumentId, 1000m, 0m, 1000m, 0, "ENSA Seguros"]],
            Rows(configuration, "SELECT ID,TOTAL,TOTAL_PAGO,VALOR_PENDENTE,DOCUMENTO_ORIGEM_ID,CLIENTE_NOME FROM FACTURAS ORDER BY ID"));
        // The credit note's line is named after the entity and the main document's number, and it
        // moves no stock.
        Assert.Equal([["SCX", $"Comparticipação ENSA Seguros - FR A{year}/1", 0]],
            Rows(configuration, $"SELECT ARTIGO,DESIGNACAO,MOVIMENTA_STOCK FROM FACTURAS_LINHAS WHERE FACTURA_ID={credit.DocumentId}"));
        Assert.Equal([[main.DocumentId, credit.DocumentId, entity.DocumentId, 50, 1000m, "AUT-77"]],
            Rows(configuration, "SELECT FACTURA_ID,NOTA_CREDITO_ID,DOCUMENTO_ENTIDADE_ID,ENTIDADE_ID,VALOR,CODIGO_AUTORIZACAO FROM FACTURAS_COMPARTICIPACAO"));
    }

    [Fact]
    public void AFailureMidwayLeavesNoDocument()
    {
        var configuration = ErpTestDatabase.Create();
        var (sale, user) = Till(configuration, "ana", "1234");
        sale.AddProduct(1);
        sale.AddProduct(2);
        Rows(configuration, "DELETE FROM PRODUTOS_SUBUNIDADE WHERE PRODUTO_ID=2 AND SUB_UNIDADE_ID=1"); // gone from the shop since the catalogue was read
        var request = Request(sale, "FR", 2100m, 2100m);
        // The 2100 due is 850 + 1250. Issuing fails on product 2, and the message names it.
        var failure = Assert.Throws<InvalidOperationException>(() => Close(new AccessErpFiscalDocumentWriter(configuration), sale, user, request));

        Assert.Contains("Ibuprofeno", failure.Message);
        // All four tables stay empty, so nothing written during the failed issue is kept.
        Assert.Equal([[0, 0, 0, 0]], Rows(configuration, "SELECT (SELECT COUNT(*) FROM FACTURAS),(SELECT COUNT(*) FROM FACTURAS_LINHAS),(SELECT COUNT(*) FROM STOCK_MOVIMENTOS),(SELECT COUNT(*) FROM FACTURAS_PAGAMENTOS)"));
        // The numerator is still 0 and product 1's stock is still 120.
        Assert.Equal([[0, 120m]], Rows(configuration, "SELECT N.NUMERO,S.STOCK FROM FACTURAS_NUMERADOR AS N, PRODUTOS_SUBUNIDADE AS S WHERE N.ID=1 AND S.PRODUTO_ID=1 AND S.SUB_UNIDADE_ID=1"));
        // Close threw before FinishLocal, so the sale stays open for another attempt.
        Assert.NotNull(sale.CurrentAccount);
    }

    [Fact]
    public void ReadinessNamesAMissingNumerator()
    {
        var configuration = ErpTestDatabase.Create();
        var writer = new AccessErpFiscalDocumentWriter(configuration);
        // Passes while every numerator is present.
        writer.ValidateReadiness();
        Rows(configuration, "DELETE FROM FACTURAS_NUMERADOR WHERE FACTURA_TIPO_ID=-101");
        var failure = Assert.Throws<InvalidOperationException>(writer.ValidateReadiness);
        // The message names only the missing numerator for this year's FT, not FR, which still has
        // one.
        Assert.Contains($"o numerador de {DateTime.Today.Year} de FT (Factura)", failure.Message);
        Assert.DoesNotContain("FR", failure.Message);
    }

    [Fact]
    public void ClosingDocumentsIsRefusedWithoutAnErpLicence() =>
        Assert.Contains("licença", Assert.Throws<InvalidOperationException>(new AccessErpFiscalDocumentWriter(ErpTestDatabase.Create()).ValidateLicenseForDocumentClosing).Message);
}
