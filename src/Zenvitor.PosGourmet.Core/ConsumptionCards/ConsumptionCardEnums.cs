/*
 * Enumerations for consumption cards: card lifecycle status, open or closed shift sessions, and
 * the kinds of balance movement a card can record.
 */
using System.Text.Json.Serialization;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.ConsumptionCards;

public enum ConsumptionCardStatus
{
    Available,
    Active,
    Blocked,
    Lost,
    Retired
}

public enum ConsumptionCardSessionStatus
{
    Open,
    Closed
}

public enum ConsumptionCardMovementType
{
    Load,
    Refund,
    TransferOut,
    TransferIn,
    ConsumptionReservation,
    ConsumptionReversal,
    InvoicedConsumption,
    RemainingGain
}
