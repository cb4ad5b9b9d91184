/*
 * Applies consumption-card operations through a repository. Each operation normalizes the scanned
 * serial, checks that the card is usable and open on the caller's shift, and builds a movement
 * with balances before and after. The movement goes to the repository together with the card
 * revision that was read, as the expected revision. Loads and refunds need a positive ERP receipt
 * id first. Transfers write two linked movements in one repository call. Every operation that
 * takes a shift id rejects zero or below, and failures surface as InvalidOperationException with
 * operator-facing Portuguese messages.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.PosGourmet.Core.ConsumptionCards;

public sealed class ConsumptionCardService
{
    private readonly IConsumptionCardRepository _repository;
    /// <summary>
    /// Supplies the CreatedAt timestamp of each movement. It defaults to local DateTime.Now and can
    /// be passed in to fix the time.
    /// </summary>
    private readonly Func<DateTime> _clock;

    public ConsumptionCardService(
        IConsumptionCardRepository repository,
        Func<DateTime>? clock = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _clock = clock ?? (() => DateTime.Now);
    }

    /// <summary>
    /// Lookups always use the normalized serial, so different raw readings of one card resolve to
    /// the same record. The result is null when the repository has no match.
    /// </summary>
    public ConsumptionCardAggregate? Find(string rawSerialNumber)
        => _repository.FindBySerial(CardSerialNormalizer.Normalize(rawSerialNumber));

    public ConsumptionCardAggregate RegisterAndOpen(
        string rawSerialNumber,
        string? displayNumber,
        int shiftId,
        ConsumptionCardActor actor)
    {
        // The shift is validated before any lookup or write, so an invalid shift never leaves a
        // newly registered card behind.
        RequireShift(shiftId);
        actor = actor.Normalized();

        var serial = CardSerialNormalizer.Normalize(rawSerialNumber);
        var existing = _repository.FindBySerial(serial);
        // A known serial is never registered twice. It goes through the same status and shift
        // checks as OpenForShift, so a blocked card, or one open on another shift, throws here.
        if (existing is not null) return OpenForShift(existing, shiftId, actor);

        // A blank display number falls back to the normalized serial; otherwise it is trimmed, so
        // " 12 " is stored as "12".
        var registered = _repository.Register(
            serial,
            string.IsNullOrWhiteSpace(displayNumber) ? serial : displayNumber.Trim(),
            actor);
        // The session is opened with the revision returned by Register, not with one read earlier.
        return _repository.OpenSession(registered.Card.Id, registered.Card.Revision, shiftId, actor);
    }

    public ConsumptionCardAggregate OpenForShift(
        string rawSerialNumber,
        int shiftId,
        ConsumptionCardActor actor)
    {
        // An unknown serial throws instead of auto-registering; only RegisterAndOpen creates
        // cards.
        var aggregate = Find(rawSerialNumber)
            ?? throw new InvalidOperationException("Cartão não registado.");
        return OpenForShift(aggregate, shiftId, actor.Normalized());
    }

    public ConsumptionCardAggregate Load(
        string rawSerialNumber,
        int shiftId,
        decimal amount,
        ConsumptionCardDocumentReference reference,
        ConsumptionCardActor actor,
        Guid? operationId = null)
    {
        // This is rejected before the card is even looked up. Unlike Refund, Load puts no upper
        // limit on the amount.
        if (reference.ReceiptId <= 0)
            throw new InvalidOperationException("O carregamento só pode ser lançado depois da criação do recibo no ERP.");
        return Post(rawSerialNumber, shiftId, amount,
            ConsumptionCardMovementType.Load, reference, actor, "Carregamento de cartão", operationId);
    }

    public ConsumptionCardAggregate Refund(
        string rawSerialNumber,
        int shiftId,
        decimal amount,
        ConsumptionCardDocumentReference reference,
        ConsumptionCardActor actor,
        Guid? operationId = null)
    {
        if (reference.ReceiptId <= 0)
            throw new InvalidOperationException("A devolução só pode ser lançada depois do movimento inverso no ERP.");
        // The balance check uses the amount after rounding. With an available balance of 10 and a
        // refund of 12, it throws and nothing is written.
        var aggregate = RequireOpenForShift(rawSerialNumber, shiftId);
        amount = PositiveMoney(amount);
        if (amount > aggregate.AvailableBalance)
            throw new InvalidOperationException("O valor a devolver é superior ao saldo disponível do cartão.");
        return Append(aggregate, amount, ConsumptionCardMovementType.Refund,
            reference, actor.Normalized(), "Devolução de saldo", operationId ?? Guid.NewGuid());
    }

    public (ConsumptionCardAggregate Source, ConsumptionCardAggregate Destination) Transfer(
        string sourceRawSerialNumber,
        string destinationRawSerialNumber,
        int shiftId,
        decimal amount,
        ConsumptionCardActor actor,
        Guid? operationId = null)
    {
        var source = RequireOpenForShift(sourceRawSerialNumber, shiftId);
        // Both cards must be Active with an open session on the same shift as the request.
        var destination = RequireOpenForShift(destinationRawSerialNumber, shiftId);
        // Ids are compared after lookup, so two raw serials that normalize to the same card are
        // still caught.
        if (source.Card.Id == destination.Card.Id)
            throw new InvalidOperationException("Seleccione dois cartões diferentes para a transferência.");
        amount = PositiveMoney(amount);
        if (amount > source.AvailableBalance)
            throw new InvalidOperationException("O cartão de origem não possui saldo suficiente.");
        actor = actor.Normalized();
        // Both movements carry the same OperationId, which ties the out and in halves of one
        // transfer together.
        var correlationId = operationId ?? Guid.NewGuid();
        // Transfers have no ERP document: the reference has zero ids and an empty number, so the
        // description gets no suffix.
        var sourceMovement = CreateMovement(source, ConsumptionCardMovementType.TransferOut,
            amount, actor, "Transferência de saldo para outro cartão", correlationId, new(0, 0, ""));
        var destinationMovement = CreateMovement(destination, ConsumptionCardMovementType.TransferIn,
            amount, actor, "Transferência de saldo recebida", correlationId, new(0, 0, ""));
        // Both revisions and both movements go in a single repository call, not as two separate
        // appends.
        return _repository.Transfer(source.Card.Id, source.Card.Revision, sourceMovement,
            destination.Card.Id, destination.Card.Revision, destinationMovement);
    }

    public IReadOnlyList<ConsumptionCardAggregate> ReadOpenCards(int shiftId)
    {
        RequireShift(shiftId);
        return _repository.ReadOpenCards(shiftId);
    }

    /// <summary>
    /// Only Load uses this shared path. An operation id is generated when the caller gives none.
    /// </summary>
    private ConsumptionCardAggregate Post(string rawSerialNumber, int shiftId, decimal amount,
        ConsumptionCardMovementType type, ConsumptionCardDocumentReference reference,
        ConsumptionCardActor actor, string description, Guid? operationId)
    {
        var aggregate = RequireOpenForShift(rawSerialNumber, shiftId);
        return Append(aggregate, PositiveMoney(amount), type, reference, actor.Normalized(),
            description, operationId ?? Guid.NewGuid());
    }

    private ConsumptionCardAggregate Append(
        ConsumptionCardAggregate aggregate,
        decimal amount,
        ConsumptionCardMovementType type,
        ConsumptionCardDocumentReference reference,
        ConsumptionCardActor actor,
        string description,
        Guid operationId)
    {
        var movement = CreateMovement(aggregate, type, amount, actor, description,
            operationId, reference);
        return _repository.AppendMovement(aggregate.Card.Id, aggregate.Card.Revision, movement);
    }

    /// <summary>
    /// The after-balances are computed by appending a bare delta (type and amount only) to the
    /// existing movements and running ConsumptionCardBalances over that preview list. The
    /// before-balances come straight from the aggregate. Callers reach this only through
    /// RequireOpenForShift, so Session is set.
    /// </summary>
    private ConsumptionCardMovement CreateMovement(
        ConsumptionCardAggregate aggregate,
        ConsumptionCardMovementType type,
        decimal amount,
        ConsumptionCardActor actor,
        string description,
        Guid operationId,
        ConsumptionCardDocumentReference reference)
    {
        var delta = new ConsumptionCardMovement { Type = type, Amount = amount };
        // Concat builds a new list, so the aggregate's own movements are left untouched.
        var preview = aggregate.Movements.Concat(new[] { delta }).ToList();
        // When the reference has a number, it is appended to the description: with number "A12", a
        // load reads "Carregamento de cartão · A12".
        return new()
        {
            Id = Guid.NewGuid(), OperationId = operationId, SessionId = aggregate.Session.Id,
            Type = type, Amount = amount,
            AvailableBalanceBefore = aggregate.AvailableBalance,
            AvailableBalanceAfter = ConsumptionCardBalances.Available(preview),
            FinancialBalanceBefore = aggregate.FinancialBalance,
            FinancialBalanceAfter = ConsumptionCardBalances.Financial(preview),
            ShiftId = aggregate.Session.ShiftId,
            OperatorId = actor.OperatorId, OperatorName = actor.OperatorName,
            Workstation = actor.Workstation, CreatedAt = _clock(),
            ReceiptId = reference.ReceiptId,
            DocumentId = reference.DocumentId,
            Description = string.IsNullOrWhiteSpace(reference.Number)
                ? description
                : $"{description} · {reference.Number.Trim()}"
        };
    }

    private ConsumptionCardAggregate OpenForShift(
        ConsumptionCardAggregate aggregate,
        int shiftId,
        ConsumptionCardActor actor)
    {
        RequireShift(shiftId);
        // Blocked, Lost and Retired cards are refused; Available and Active cards may open a
        // session.
        if (aggregate.Card.Status is ConsumptionCardStatus.Blocked
            or ConsumptionCardStatus.Lost
            or ConsumptionCardStatus.Retired)
            throw new InvalidOperationException(
                $"O cartão está {StatusLabel(aggregate.Card.Status)} e não pode ser utilizado.");

        // Scanning a card that is already open on the same shift returns it unchanged, with no
        // write.
        if (aggregate.Session?.Status == ConsumptionCardSessionStatus.Open)
        {
            // A card still open on another shift must be closed on that shift before it can be
            // used here.
            if (aggregate.Session.ShiftId != shiftId)
                throw new InvalidOperationException(
                    $"O cartão pertence ao turno {aggregate.Session.ShiftId} e deve ser encerrado nesse turno.");
            return aggregate;
        }

        // A card with no session, or a closed one, gets a new session.
        return _repository.OpenSession(
            aggregate.Card.Id,
            aggregate.Card.Revision,
            shiftId,
            actor);
    }

    private ConsumptionCardAggregate RequireOpenForShift(
        string rawSerialNumber,
        int shiftId)
    {
        RequireShift(shiftId);
        var aggregate = Find(rawSerialNumber)
            ?? throw new InvalidOperationException("Cartão não registado.");
        // The card must be Active and have an open session, so an Available card that was never
        // opened fails here.
        if (aggregate.Card.Status != ConsumptionCardStatus.Active ||
            aggregate.Session?.Status != ConsumptionCardSessionStatus.Open)
            throw new InvalidOperationException("O cartão não possui uma sessão activa.");
        // Session cannot be null at this point, because the check above already required an open
        // session.
        if (aggregate.Session.ShiftId != shiftId)
            throw new InvalidOperationException(
                $"O cartão pertence ao turno {aggregate.Session.ShiftId}.");
        return aggregate;
    }

    /// <summary>
    /// The amount is rounded before the check, so an amount that rounds to zero is also rejected.
    /// </summary>
    private static decimal PositiveMoney(decimal amount)
    {
        amount = Domain.Money.Round(amount);
        if (amount <= 0m) throw new InvalidOperationException("Informe um valor superior a zero.");
        return amount;
    }

    private static void RequireShift(int shiftId)
    {
        if (shiftId <= 0)
            throw new InvalidOperationException(
                "É necessário um turno aberto para utilizar cartões de consumo.");
    }

    /// <summary>
    /// Only the three refused statuses are passed in; any other status falls back to its enum name.
    /// </summary>
    private static string StatusLabel(ConsumptionCardStatus status) => status switch
    {
        ConsumptionCardStatus.Blocked => "bloqueado",
        ConsumptionCardStatus.Lost => "marcado como perdido",
        ConsumptionCardStatus.Retired => "retirado",
        _ => status.ToString()
    };
}
