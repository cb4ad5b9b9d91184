/*
 * Storage contract behind the card service: lookups by normalized serial, id or shift, and writes
 * that each return the updated card aggregate. Writes take the revision the caller read as
 * expectedRevision. Transfer takes both cards' revisions and movements together.
 */
namespace Zenvitor.PosGourmet.Core.ConsumptionCards;

public interface IConsumptionCardRepository
{
    /// <summary>
    /// Expects a serial that is already normalized; the service normalizes before calling.
    /// </summary>
    ConsumptionCardAggregate? FindBySerial(string normalizedSerialNumber);
    ConsumptionCardAggregate? FindById(int cardId);
    IReadOnlyList<ConsumptionCardAggregate> ReadOpenCards(int shiftId);
    ConsumptionCardAggregate Register(
        string normalizedSerialNumber,
        string displayNumber,
        ConsumptionCardActor actor);
    ConsumptionCardAggregate OpenSession(
        int cardId,
        int expectedRevision,
        int shiftId,
        ConsumptionCardActor actor);
    ConsumptionCardAggregate AppendMovement(
        int cardId,
        int expectedRevision,
        ConsumptionCardMovement movement);
    (ConsumptionCardAggregate Source, ConsumptionCardAggregate Destination) Transfer(
        int sourceCardId,
        int sourceExpectedRevision,
        ConsumptionCardMovement sourceMovement,
        int destinationCardId,
        int destinationExpectedRevision,
        ConsumptionCardMovement destinationMovement);
}
