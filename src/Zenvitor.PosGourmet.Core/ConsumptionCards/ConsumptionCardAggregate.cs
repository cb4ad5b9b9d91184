using System.Text.Json.Serialization;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.ConsumptionCards;

public sealed class ConsumptionCard
{
    public int Id { get; set; }
    public string SerialNumber { get; set; } = "";
    public string DisplayNumber { get; set; } = "";
    public ConsumptionCardStatus Status { get; set; }
    /// <summary>Raised by the repository on every write; writes carrying an older one are refused.</summary>
    public int Revision { get; set; }
}

public sealed class ConsumptionCardSession
{
    public int Id { get; set; }
    public int ShiftId { get; set; }
    public ConsumptionCardSessionStatus Status { get; set; }
}

public sealed class ConsumptionCardMovement
{
    public Guid Id { get; init; }
    /// <summary>Shared by both legs of a transfer.</summary>
    public Guid OperationId { get; init; }
    public int SessionId { get; init; }
    public ConsumptionCardMovementType Type { get; init; }
    /// <summary>Always positive; Type gives the direction.</summary>
    public decimal Amount { get; init; }
    public decimal AvailableBalanceBefore { get; init; }
    public decimal AvailableBalanceAfter { get; init; }
    public decimal FinancialBalanceBefore { get; init; }
    public decimal FinancialBalanceAfter { get; init; }
    public int ShiftId { get; init; }
    public int OperatorId { get; init; }
    public string OperatorName { get; init; } = "";
    public string Workstation { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public int ReceiptId { get; init; }
    public int DocumentId { get; init; }
    public string Description { get; init; } = "";
}

/// <summary>A card with its current session (null when never opened) and its whole movement history.</summary>
public sealed record ConsumptionCardAggregate(
    ConsumptionCard Card,
    ConsumptionCardSession? Session,
    IReadOnlyList<ConsumptionCardMovement> Movements)
{
    [JsonIgnore] public decimal AvailableBalance => ConsumptionCardBalances.Available(Movements);
    [JsonIgnore] public decimal FinancialBalance => ConsumptionCardBalances.Financial(Movements);
}

public sealed record ConsumptionCardActor(int OperatorId, string OperatorName, string Workstation)
{
    public ConsumptionCardActor Normalized() =>
        new(OperatorId, OperatorName?.Trim() ?? "", Workstation?.Trim() ?? "");
}

/// <summary>The ERP receipt and document behind a movement; zero ids mean none.</summary>
public sealed record ConsumptionCardDocumentReference(int ReceiptId, int DocumentId, string Number);

/// <summary>
/// Financial balance is the money the card holds; available balance is that money less what open
/// consumptions have reserved. Invoicing a reservation moves it from reserved to spent, so it
/// lowers the financial balance only.
/// </summary>
public static class ConsumptionCardBalances
{
    public static decimal Financial(IEnumerable<ConsumptionCardMovement> movements) =>
        Money.Round(movements.Sum(movement => movement.Type switch
        {
            ConsumptionCardMovementType.Load or ConsumptionCardMovementType.TransferIn => movement.Amount,
            ConsumptionCardMovementType.Refund or ConsumptionCardMovementType.TransferOut
                or ConsumptionCardMovementType.InvoicedConsumption
                or ConsumptionCardMovementType.RemainingGain => -movement.Amount,
            _ => 0m
        }));

    public static decimal Available(IEnumerable<ConsumptionCardMovement> movements) =>
        Money.Round(movements.Sum(movement => movement.Type switch
        {
            ConsumptionCardMovementType.Load or ConsumptionCardMovementType.TransferIn
                or ConsumptionCardMovementType.ConsumptionReversal => movement.Amount,
            ConsumptionCardMovementType.Refund or ConsumptionCardMovementType.TransferOut
                or ConsumptionCardMovementType.ConsumptionReservation
                or ConsumptionCardMovementType.RemainingGain => -movement.Amount,
            _ => 0m
        }));
}

public static class CardSerialNormalizer
{
    /// <summary>Keeps letters and digits in upper case, so " 04:a1-ff " and "04A1FF" are one card.</summary>
    public static string Normalize(string? rawSerialNumber)
    {
        var serial = new string((rawSerialNumber ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (serial.Length == 0) throw new InvalidOperationException("Leia ou indique o número do cartão.");
        return serial;
    }
}
