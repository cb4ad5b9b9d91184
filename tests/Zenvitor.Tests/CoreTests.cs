/*
 * Tests the core services without an ERP: the consumption card service over an in-memory
 * repository with a fixed clock, the card balance rules, the online order stock service over a
 * reader that counts its calls, and the Portuguese amount-in-words formatter. MemoryCardRepository
 * mimics the store's revision check: every write compares the expected revision and then raises it
 * by one. Its RevisionSeenByFind property can make lookups by serial report an outdated revision.
 * xUnit creates a new CoreTests instance for each test, so each test starts from an empty
 * repository.
 */
using Xunit;
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.ConsumptionCards;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;

namespace Zenvitor.Tests;

/// <summary>Cards in memory; every write must carry the card's current revision, as the ERP store demands.</summary>
internal sealed class MemoryCardRepository : IConsumptionCardRepository
{
    private readonly List<ConsumptionCardAggregate> _cards = [];
    /// <summary>
    /// When set, FindBySerial reports this revision instead of the stored one, so the service's
    /// next write fails the revision check.
    /// </summary>
    public int? RevisionSeenByFind { get; set; }

    public ConsumptionCardAggregate? FindBySerial(string serial)
    {
        var found = _cards.FirstOrDefault(card => card.Card.SerialNumber == serial);
        if (found is null || RevisionSeenByFind is null) return found;
        // The returned copy carries only the id, serial, status and forced revision; the stored
        // card itself is left unchanged.
        return found with { Card = new ConsumptionCard { Id = found.Card.Id, SerialNumber = serial, Status = found.Card.Status, Revision = RevisionSeenByFind.Value } };
    }

    public ConsumptionCardAggregate? FindById(int cardId) => _cards.FirstOrDefault(card => card.Card.Id == cardId);
    public IReadOnlyList<ConsumptionCardAggregate> ReadOpenCards(int shiftId) =>
        _cards.Where(card => card.Session?.Status == ConsumptionCardSessionStatus.Open && card.Session.ShiftId == shiftId).ToList();

    public ConsumptionCardAggregate Register(string serial, string displayNumber, ConsumptionCardActor actor)
    {
        // Ids run 1, 2, … in order of registration. A new card starts at revision 1 with no
        // session and no movements.
        var card = new ConsumptionCardAggregate(new ConsumptionCard { Id = _cards.Count + 1, SerialNumber = serial, DisplayNumber = displayNumber, Revision = 1 }, null, []);
        _cards.Add(card);
        return card;
    }

    /// <summary>
    /// The session id is derived from the card and shift, so card 1 on shift 3 gets 103. The card
    /// object is new, and Write sets its Revision.
    /// </summary>
    public ConsumptionCardAggregate OpenSession(int cardId, int expectedRevision, int shiftId, ConsumptionCardActor actor) =>
        Write(cardId, expectedRevision, card => card with
        {
            Card = new ConsumptionCard { Id = cardId, SerialNumber = card.Card.SerialNumber, Status = ConsumptionCardStatus.Active },
            Session = new ConsumptionCardSession { Id = cardId * 100 + shiftId, ShiftId = shiftId, Status = ConsumptionCardSessionStatus.Open }
        });

    public ConsumptionCardAggregate AppendMovement(int cardId, int expectedRevision, ConsumptionCardMovement movement) =>
        Write(cardId, expectedRevision, card => card with { Movements = [.. card.Movements, movement] });

    /// <summary>
    /// Appends to the source first and then to the destination, each through its own revision
    /// check.
    /// </summary>
    public (ConsumptionCardAggregate Source, ConsumptionCardAggregate Destination) Transfer(int sourceCardId, int sourceRevision,
        ConsumptionCardMovement sourceMovement, int destinationCardId, int destinationRevision, ConsumptionCardMovement destinationMovement) =>
        (AppendMovement(sourceCardId, sourceRevision, sourceMovement), AppendMovement(destinationCardId, destinationRevision, destinationMovement));

    /// <summary>
    /// Finds the card by id and refuses a stale expected revision with the message the service
    /// passes on. It then applies the change and stores the result one revision higher, so an
    /// expected 2 leaves the card at 3.
    /// </summary>
    private ConsumptionCardAggregate Write(int cardId, int expectedRevision, Func<ConsumptionCardAggregate, ConsumptionCardAggregate> change)
    {
        var index = _cards.FindIndex(card => card.Card.Id == cardId);
        if (_cards[index].Card.Revision != expectedRevision) throw new InvalidOperationException("O cartão foi alterado noutro posto.");
        var changed = change(_cards[index]);
        changed.Card.Revision = expectedRevision + 1;
        return _cards[index] = changed;
    }
}

public class CoreTests
{
    /// <summary>
    /// Operator name and workstation are padded with spaces; the movement checks below show them
    /// trimmed.
    /// </summary>
    private static readonly ConsumptionCardActor Actor = new(7, " Rosa ", " CAIXA-1 ");
    /// <summary>
    /// Receipt reference used for loads and refunds; its text ends up in the movement description.
    /// </summary>
    private static readonly ConsumptionCardDocumentReference Receipt = new(55, 0, "RC 2024/55");
    private readonly MemoryCardRepository _repository = new();
    /// <summary>
    /// A fixed clock keeps movement dates independent of when the test runs.
    /// </summary>
    private ConsumptionCardService Service() => new(_repository, () => new DateTime(2024, 5, 1));

    [Fact]
    public void CardIsRegisteredOpenedLoadedRefundedAndTransferred()
    {
        var service = Service();
        // The serial is trimmed, its separators dropped and its letters upper-cased, so " 04:a1-ff
        // " becomes "04A1FF".
        var opened = service.RegisterAndOpen(" 04:a1-ff ", null, 3, Actor);
        Assert.Equal(("04A1FF", ConsumptionCardSessionStatus.Open, 3), (opened.Card.SerialNumber, opened.Session!.Status, opened.Session.ShiftId));
        // Registering a card that is already open returns the stored aggregate rather than
        // creating a second card.
        Assert.Same(opened, service.RegisterAndOpen("04A1FF", null, 3, Actor));
        // 1000.004 is recorded as 1000, taking the available balance from 0 to 1000.
        var loaded = service.Load("04a1ff", 3, 1000.004m, Receipt, Actor);
        var movement = loaded.Movements.Single();
        Assert.Equal((1000m, 0m, 1000m, "Rosa", "CAIXA-1", "Carregamento de cartão · RC 2024/55"),
            (movement.Amount, movement.AvailableBalanceBefore, movement.AvailableBalanceAfter, movement.OperatorName, movement.Workstation, movement.Description));
        // Refunding 400 of the 1000 leaves 600.
        Assert.Equal(600m, service.Refund("04A1FF", 3, 400m, Receipt, Actor).AvailableBalance);
        service.RegisterAndOpen("B2", "12", 3, Actor);
        // Transferring 250 takes the source from 600 to 350 and the destination from 0 to 250.
        var (source, destination) = service.Transfer("04A1FF", "B2", 3, 250m, Actor);
        Assert.Equal((350m, 250m), (source.FinancialBalance, destination.AvailableBalance));
        Assert.Equal(source.Movements.Last().OperationId, destination.Movements.Last().OperationId);
        Assert.Equal(2, service.ReadOpenCards(3).Count);
    }

    [Fact]
    public void CardRulesRefuseWhatTheyMust()
    {
        var service = Service();
        service.RegisterAndOpen("A1", null, 3, Actor);
        // Refused in turn: a receipt with an empty reference, a load on shift 4 while the session
        // is on shift 3, an amount of 0.001 that comes to nothing, a refund from an empty card,
        // reopening for another shift, a transfer to the same card, a serial made only of
        // separators, and shift 0.
        Assert.Throws<InvalidOperationException>(() => service.Load("A1", 3, 10m, new(0, 0, ""), Actor));
        Assert.Throws<InvalidOperationException>(() => service.Load("A1", 4, 10m, Receipt, Actor));
        Assert.Throws<InvalidOperationException>(() => service.Load("A1", 3, 0.001m, Receipt, Actor));
        Assert.Throws<InvalidOperationException>(() => service.Refund("A1", 3, 1m, Receipt, Actor));
        Assert.Throws<InvalidOperationException>(() => service.OpenForShift("A1", 4, Actor));
        Assert.Throws<InvalidOperationException>(() => service.Transfer("A1", "A1", 3, 1m, Actor));
        Assert.Throws<InvalidOperationException>(() => service.RegisterAndOpen(" :- ", null, 3, Actor));
        Assert.Throws<InvalidOperationException>(() => service.ReadOpenCards(0));
        // From here on FindBySerial reports revision 1. Opening has already moved the card to 2,
        // so the load fails the revision check.
        _repository.RevisionSeenByFind = 1;
        Assert.Throws<InvalidOperationException>(() => service.Load("A1", 3, 10m, Receipt, Actor));
    }

    [Fact]
    public void ReservedBalanceCountsAsFinancialButIsNotAvailable()
    {
        ConsumptionCardMovement Move(ConsumptionCardMovementType type, decimal amount) => new() { Type = type, Amount = amount };
        var movements = new[]
        {
            Move(ConsumptionCardMovementType.Load, 100m), Move(ConsumptionCardMovementType.ConsumptionReservation, 30m),
            Move(ConsumptionCardMovementType.ConsumptionReversal, 5m), Move(ConsumptionCardMovementType.InvoicedConsumption, 20m)
        };
        // Available balance is 100 - 30 + 5 - 20 = 75. The financial balance counts only the load
        // and the invoiced consumption, 100 - 20 = 80.
        Assert.Equal((75m, 80m), (ConsumptionCardBalances.Available(movements), ConsumptionCardBalances.Financial(movements)));
    }

    /// <summary>
    /// Counts ReadCurrentStock calls and reports warehouse 2, which the stock states are expected
    /// to carry.
    /// </summary>
    private sealed class StockReader(Func<IReadOnlyCollection<Product>, IReadOnlyDictionary<int, decimal>> read) : IOnlineOrderStockReader
    {
        public int Calls { get; private set; }
        public int WarehouseId => 2;
        public IReadOnlyDictionary<int, decimal> ReadCurrentStock(IReadOnlyCollection<Product> products) { Calls++; return read(products); }
    }

    [Fact]
    public void OnlineOrderStockIsReadOnceForControlledProducts()
    {
        // Product 1 appears twice, once with ControlsStock set. Product 2 is not controlled.
        // Product 3 is controlled but absent from the reader's answer.
        Product[] products = [new() { Id = 1, ControlsStock = true }, new() { Id = 2 }, new() { Id = 1 }, new() { Id = 3, ControlsStock = true }];
        var reader = new StockReader(_ => new Dictionary<int, decimal> { [1] = 4m });
        var states = new OnlineOrderStockService(reader).ReadCurrent(products);
        Assert.Equal((OnlineOrderStockReadStatus.Controlled, 4m, 2), (states[1].Status, states[1].Quantity, states[1].WarehouseId));
        Assert.Equal((OnlineOrderStockReadStatus.NotControlled, (decimal?)null), (states[2].Status, states[2].Quantity));
        // A controlled product that the reader returns nothing for gets quantity 0.
        Assert.Equal(0m, states[3].Quantity);
        // All controlled products are served by a single read.
        Assert.Equal(1, reader.Calls);
    }

    [Fact]
    public void OnlineOrderStockFailureMarksControlledProductsUnavailable()
    {
        var reader = new StockReader(_ => throw new InvalidOperationException("ERP indisponível"));
        var service = new OnlineOrderStockService(reader);
        // With no controlled product the reader is never called, so its failure cannot surface
        // here.
        Assert.Equal(OnlineOrderStockReadStatus.NotControlled, service.ReadCurrent([new Product { Id = 2 }])[2].Status);
        Assert.Equal(0, reader.Calls);
        var state = service.ReadCurrent([new Product { Id = 1, ControlsStock = true }])[1];
        // Once the reader is called, its exception becomes an Unavailable state that carries the
        // exception's message instead of propagating.
        Assert.Equal((OnlineOrderStockReadStatus.Unavailable, "ERP indisponível"), (state.Status, state.Message));
    }

    /// <summary>
    /// Values are parsed with the invariant culture so "." works in any locale. "1.995" rounds to
    /// 2.00, and a negative amount gets "Menos" in front of the words.
    /// </summary>
    [Theory]
    [InlineData("0", "Zero Kwanzas")]
    [InlineData("1", "Um Kwanza")]
    [InlineData("0.5", "Cinquenta Cêntimos")]
    [InlineData("2.01", "Dois Kwanzas e um Cêntimo")]
    [InlineData("1.995", "Dois Kwanzas")]
    [InlineData("100", "Cem Kwanzas")]
    [InlineData("1250", "Mil, duzentos e cinquenta Kwanzas")]
    [InlineData("2500000", "Dois milhões e quinhentos mil Kwanzas")]
    [InlineData("1000005", "Um milhão e cinco Kwanzas")]
    [InlineData("-45.3", "Menos quarenta e cinco Kwanzas e trinta Cêntimos")]
    public void AmountsInWords(string value, string words) =>
        Assert.Equal(words, PortugueseAmountInWords.Format(decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// One trillion lies beyond the range the formatter accepts.
    /// </summary>
    [Fact]
    public void AmountsInWordsRefuseTooLarge() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => PortugueseAmountInWords.Format(1_000_000_000_000m));
}
