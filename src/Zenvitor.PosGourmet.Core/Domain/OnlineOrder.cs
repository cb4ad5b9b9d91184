/*
 * Models orders that arrive from an online channel: an OnlineOrder with its operator, shift and
 * lines, the flat OnlineOrderImportLine that PosService.ImportOnlineOrder takes, and a stock
 * reading per product. Each import line carries both its order id and its line id.
 * ImportOnlineOrder matches these against live account lines, so a line imported once is skipped
 * on a later import.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed class OnlineOrder
{
    public string Id { get; set; } = "";
    public int Version { get; set; }
    public OnlineOrderChannel Channel { get; set; }
    public int ShiftId { get; set; }
    public int OperatorId { get; set; }
    public string OperatorName { get; set; } = "";
    public int OperatorLevel { get; set; }
    public List<OnlineOrderLine> Lines { get; set; } = [];
}

public sealed class OnlineOrderLine
{
    public string Id { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public decimal Quantity { get; set; }
    public string Notes { get; set; } = "";
    public List<int> ModifierIds { get; set; } = [];
    public OnlineOrderStatus Status { get; set; }
}

public sealed record OnlineOrderImportLine(
    string OnlineOrderId,
    string OnlineOrderLineId,
    string ProductCode,
    decimal Quantity,
    string Notes,
    IReadOnlyCollection<int> ModifierIds);

/// <summary>Quantity is null when stock is not controlled or could not be read.</summary>
public sealed record OnlineOrderStockState(
    int ProductId,
    OnlineOrderStockReadStatus Status,
    decimal? Quantity,
    int WarehouseId,
    string Message);
