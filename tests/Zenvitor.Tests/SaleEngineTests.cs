/*
 * Exercises the till's sale service, MiniSaleService over PosService, against a small
 * three-product catalog kept in JsonMemoryRepository. xUnit builds a new class instance per test,
 * so each test starts from a fresh repository and settings. Calling Sale() again on the same
 * repository models a restart that sees only what was saved. The tests cover merging of repeated
 * products, line edits and their totals, stock and sent-line checks, suspending and resuming,
 * customer rules, closing with payment, participation, dropping empty sales and importing employee
 * orders.
 */
using System.Text.Json;
using Xunit;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosMini.Core;

namespace Zenvitor.Tests;

/// <summary>Keeps the state as JSON, as the till's file repository does, so every save round-trips.</summary>
internal sealed class JsonMemoryRepository(PosState seed) : IPosRepository
{
    /// <summary>
    /// Serializing the seed at once means each Load deserializes a fresh object graph, so changes
    /// to loaded objects reach a later Load only after Save.
    /// </summary>
    public string Json { get; private set; } = JsonSerializer.Serialize(seed);
    public PosState Load() => JsonSerializer.Deserialize<PosState>(Json)!;
    public void Save(PosState state) => Json = JsonSerializer.Serialize(state);
}

public class SaleEngineTests
{
    /// <summary>
    /// Prices used in the totals below: product 1 costs 114, with 5 in stock and stock control on;
    /// product 2 costs 10, with an optional modifier 7 at 2 and a non-optional modifier 3 at 1;
    /// product 3 costs 50.
    /// </summary>
    internal static PosState Catalog() => new()
    {
        Products =
        [
            new() { Id = 1, Code = "P1", Name = "Paracetamol 500", GrossPrice = 114m, VatRate = 14m, StockBarcode = "5601234", Stock = 5m, ControlsStock = true },
            new() { Id = 2, Code = "00123", Name = "Chá", GrossPrice = 10m, Modifiers = [new() { Id = 7, Description = "Limão", Price = 2m, IsOptional = true }, new() { Id = 3, Description = "Copo", Price = 1m }] },
            new() { Id = 3, Code = "P3", Name = "Xarope", GrossPrice = 50m, Reference = "XR-1" }
        ],
        PaymentMethods = [new() { Id = 1, DisplayName = "Numerário" }],
        SalesDocumentTypes = [new() { Id = 10, Abbreviation = "FR", DisplayName = "Factura-recibo", PaymentRequired = true, RequiresSettlement = true }]
    };

    private readonly JsonMemoryRepository _repository = new(Catalog());
    private readonly MiniSettings _settings = new();
    /// <summary>
    /// Each call builds a new service over the shared repository and settings; the same -20001 is
    /// later passed to GetOpenAccounts.
    /// </summary>
    private MiniSaleService Sale() => new(new PosService(_repository), _settings, -20001);

    private static CloseAccountRequest Request(Account account, decimal received)
    {
        // The document total is taken from the account, and a single cash payment of the received
        // amount is recorded against document type 10.
        var settlement = new PaymentSettlement { DocumentTotal = account.Total };
        settlement.Add(new PaymentMethod { Id = 1, DisplayName = "Numerário" }, received);
        return new() { CustomerId = account.CustomerId, CustomerName = account.CustomerName, SalesDocumentTypeId = 10, Settlement = settlement };
    }

    [Theory]
    [InlineData(RepeatedProductMode.SeparateLine, "1,3,1")]
    [InlineData(RepeatedProductMode.Aggregate, "1,3")]
    [InlineData(RepeatedProductMode.AggregateAndMoveToEnd, "3,1")]
    public void RepeatedProductFollowsTheMode(RepeatedProductMode mode, string products)
    {
        // Product 1 is added, then 3, then 2 more of 1. SeparateLine gives a new line of quantity
        // 2; Aggregate adds to the first line for quantity 3; AggregateAndMoveToEnd does the same
        // and moves that line after product 3.
        _settings.RepeatedProductMode = mode;
        var sale = Sale();
        sale.AddProduct(1);
        sale.AddProduct(3);
        var line = sale.AddProduct(1, 2m);
        var lines = sale.CurrentAccount!.Lines;
        Assert.Equal(products, string.Join(",", lines.Select(value => value.ProductId)));
        Assert.Equal(mode == RepeatedProductMode.SeparateLine ? 2m : 3m, line.Quantity);
        // In every mode the returned line is the last one for product 1.
        Assert.Same(line, lines.Last(value => value.ProductId == 1));
        Assert.Equal(0, sale.CurrentAccount.CustomerId);
        Assert.Equal("Consumidor final", sale.CurrentAccount.CustomerName);
    }

    [Fact]
    public void LineEditsChangeTheTotalsAndRemovedLinesStay()
    {
        var sale = Sale();
        var paracetamol = sale.AddProduct(1, 2m);
        var tea = sale.AddProduct(2, 2m, [7]);
        // The non-optional modifier 3 is added to the chosen 7, and the signature lists the ids in
        // ascending order; the total is 2 × (10 + 2 + 1) = 26.
        Assert.Equal("3,7", tea.ModifierSignature);
        Assert.Equal(26m, tea.Total);
        sale.SetDiscount(paracetamol.Id, 10m);
        sale.SetQuantity(paracetamol.Id, 3m);
        // With a 10% discount and quantity 3: 3 × 114 = 342, less 34.2.
        Assert.Equal(342m - 34.2m, paracetamol.Total);
        sale.SetUnitPrice(paracetamol.Id, 100.005m);
        sale.SetVatRate(paracetamol.Id, 7m);
        sale.SetPriceUnit(tea.Id, 55m, "CX", 6m, 2);
        sale.ChangeQuantity(tea.Id, -1m);
        // 100.005 becomes 100.01, so the midpoint rounds away from zero rather than to the even
        // 100.00.
        Assert.Equal((100.01m, 7m, "CX", 6m, 2), (paracetamol.UnitGrossPrice, paracetamol.VatRate, tea.Unit, tea.UnitFactor, tea.PriceLevel));
        // Paracetamol is 3 × 100.01 = 300.03, less 10% (30.003, counted as 30); tea is one unit at
        // 55 plus 3 for its two modifiers. The VAT change from 14 to 7 leaves the total as it was.
        Assert.Equal(300.03m - 30m + 55m + 3m, sale.CurrentAccount!.Total);
        sale.RemoveLine(tea.Id);
        // Removing keeps the line, marked as removed, and takes its value out of the total.
        Assert.True(sale.CurrentAccount.Lines.Single(line => line.Id == tea.Id).IsRemoved);
        Assert.Equal(270.03m, sale.CurrentAccount.Total);
        // A removed line can't change quantity, a quantity brought down to zero is refused, and a
        // discount over 100% is refused.
        Assert.Throws<InvalidOperationException>(() => sale.ChangeQuantity(tea.Id, 1m));
        Assert.Throws<InvalidOperationException>(() => sale.ChangeQuantity(paracetamol.Id, -3m));
        Assert.Throws<InvalidOperationException>(() => sale.SetDiscount(paracetamol.Id, 101m));
    }

    [Fact]
    public void StockAndSentLinesNeedTheirFlags()
    {
        var sale = Sale();
        sale.AddProduct(1, 4m);
        // 4 + 2 = 6 exceeds the stock of 5, so the add throws unless allowOutOfStock is set, after
        // which the units join the existing line.
        Assert.Throws<InvalidOperationException>(() => sale.AddProduct(1, 2m));
        var line = sale.AddProduct(1, 2m, allowOutOfStock: true);
        Assert.Equal(6m, line.Quantity);
        line.IsSent = true;
        // A line marked as sent can be removed only with operationAuthorized; otherwise
        // UnauthorizedAccessException is thrown.
        Assert.Throws<UnauthorizedAccessException>(() => sale.RemoveLine(line.Id));
        sale.RemoveLine(line.Id, operationAuthorized: true);
        Assert.True(line.IsRemoved);
    }

    [Fact]
    public void SuspendedSaleSurvivesARestartAndResumes()
    {
        var sale = Sale();
        // Suspending with no current sale throws.
        Assert.Throws<InvalidOperationException>(() => sale.SuspendCurrent());
        sale.AddProduct(3);
        var suspended = sale.SuspendCurrent();
        Assert.Null(sale.CurrentAccount);
        sale.AddProduct(1);
        var restarted = Sale();
        // A new service over the same repository sees two suspended sales: the one suspended
        // explicitly and the sale with product 1 that the first service left open.
        Assert.Equal(2, restarted.SuspendedSales.Count);
        // The first service throws here while it still holds its current sale; an unknown id also
        // throws.
        Assert.Throws<InvalidOperationException>(() => sale.Resume(suspended.Id));
        Assert.Throws<InvalidOperationException>(() => restarted.Resume(Guid.NewGuid()));
        var resumed = restarted.Resume(suspended.Id);
        // The resumed sale keeps its number and the 50 total of product 3.
        Assert.Equal((suspended.Number, 50m), (resumed.Number, restarted.CurrentAccount!.Total));
    }

    [Fact]
    public void RequiredCustomerBlocksAddAndClose()
    {
        // With a customer required, products can't be added, the final consumer with id 0 can't be
        // selected, and clearing the customer blocks closing.
        _settings.CustomerRequired = true;
        var sale = Sale();
        Assert.Throws<InvalidOperationException>(() => sale.AddProduct(3));
        Assert.Throws<InvalidOperationException>(() => sale.SelectCustomer(new MiniCustomer(0, "Consumidor final", "999999999")));
        sale.SelectCustomer(new MiniCustomer(42, "Ana Domingos", "500123", Phone: "923000000"));
        sale.AddProduct(3);
        Assert.Equal(("Ana Domingos", "923000000"), (sale.CurrentAccount!.CustomerName, sale.CurrentAccount.CustomerPhone));
        sale.ClearCustomer();
        Assert.Throws<InvalidOperationException>(() => sale.FinishLocal(Request(sale.CurrentAccount, 50m)));
    }

    [Fact]
    public void CloseChecksPaymentAndClosesTheSale()
    {
        var sale = Sale();
        sale.AddProduct(3);
        var account = sale.CurrentAccount!;
        // 40 is below the 50 total, and type 99 is not among the catalog's document types; both
        // throw and leave the sale current.
        Assert.Throws<InvalidOperationException>(() => sale.FinishLocal(Request(account, 40m)));
        var wrongDocument = Request(account, 50m);
        wrongDocument.SalesDocumentTypeId = 99;
        Assert.Throws<InvalidOperationException>(() => sale.FinishLocal(wrongDocument));
        Assert.NotNull(sale.CurrentAccount);
        // ValidateClose with exactly 50 only checks the request, since the same sale is still
        // finished afterwards.
        sale.ValidateClose(Request(account, 50m));
        var request = Request(account, 100m);
        sale.FinishLocal(request);
        // 100 received against a total of 50 gives change of 50.
        Assert.Equal(50m, request.Settlement.Change);
        Assert.Null(sale.CurrentAccount);
        Assert.True(account.IsClosed);
        // After closing, a restarted service finds no suspended sales and no open accounts remain.
        Assert.Empty(Sale().SuspendedSales);
        Assert.Empty(sale.BaseService.GetOpenAccounts(-20001));
    }

    [Fact]
    public void ParticipationCannotExceedTheTotal()
    {
        var sale = Sale();
        sale.AddProduct(3);
        // 60 is above the 50 total and is refused; 20 fits and gets a companion account id;
        // passing null removes the participation.
        Assert.Throws<InvalidOperationException>(() => sale.SetParticipation(new ParticipationAllocation { EntityId = 5, Amount = 60m }));
        sale.SetParticipation(new ParticipationAllocation { EntityId = 5, Amount = 20m });
        Assert.NotEqual(Guid.Empty, sale.CurrentAccount!.Participation!.CompanionAccountId);
        sale.SetParticipation(null!);
        Assert.Null(sale.CurrentAccount.Participation);
    }

    [Fact]
    public void EmptyAndDiscardedSalesAreDropped()
    {
        var sale = Sale();
        var empty = sale.BeginSale();
        // AbandonEmptySale deletes a sale with no lines but keeps one that has lines; only
        // ResetCurrentSale deletes that one.
        sale.AbandonEmptySale();
        Assert.Null(sale.BaseService.GetAccount(empty.Id));
        sale.AddProduct(3);
        var id = sale.CurrentAccount!.Id;
        sale.AbandonEmptySale();
        Assert.NotNull(sale.CurrentAccount);
        sale.ResetCurrentSale();
        Assert.Null(sale.BaseService.GetAccount(id));
    }

    /// <summary>
    /// Each line asks for 2 units with modifier 7 and a note, from operator 9 on the employee
    /// channel.
    /// </summary>
    private static OnlineOrder Order(params (string Id, string Code)[] lines) => new()
    {
        Id = "WEB-7", Channel = OnlineOrderChannel.Employee, OperatorId = 9, OperatorLevel = 1,
        Lines = lines.Select(line => new OnlineOrderLine { Id = line.Id, ProductCode = line.Code, Quantity = 2m, Notes = "sem açúcar", ModifierIds = [7] }).ToList()
    };

    [Fact]
    public void EmployeeDraftImportsOnceIntoOneDraft()
    {
        var sale = Sale();
        var order = Order(("L1", "00123"), ("L2", "P3"));
        // The rejected line is skipped and a second import of the same order adds nothing, leaving
        // one tea line: 2 × (10 + 2 + 1) = 26.
        order.Lines[1].Status = OnlineOrderStatus.Rejected;
        var account = sale.ImportEmployeeDraft(order, 3, 1, "Caixa 1");
        sale.ImportEmployeeDraft(order, 3, 1, "Caixa 1");
        var line = Assert.Single(account.Lines);
        Assert.Equal(("WEB-7", "sem açúcar", "3,7", 26m), (line.OnlineOrderId, line.Notes, line.ModifierSignature, line.Total));
        // The draft is opened under the name Empregado with shift 3, the first number passed to
        // the import.
        Assert.Equal(("Empregado", 3, "Consumidor final"), (account.OpenedByOperatorName, account.ShiftId, account.CustomerName));
    }

    [Fact]
    public void FailedImportLeavesNoDraft()
    {
        var sale = Sale();
        // An unknown product code makes the whole import throw and leaves no open account, even
        // though line L1 is valid; an order from the customer channel is refused.
        Assert.Throws<InvalidOperationException>(() => sale.ImportEmployeeDraft(Order(("L1", "P3"), ("L2", "NOPE")), 3, 1, "Caixa 1"));
        Assert.Empty(sale.BaseService.GetOpenAccounts(-20001));
        Assert.Throws<InvalidOperationException>(() => sale.ImportEmployeeDraft(new OnlineOrder { Channel = OnlineOrderChannel.Customer }, 3, 1, "Caixa 1"));
    }
}
