namespace Zenvitor.PosGourmet.Core.Domain;

/// <summary>An open or closed sale on a table. Removed lines stay in Lines with IsRemoved set.</summary>
public sealed record Account
{
    public Guid Id { get; set; }
    public int Number { get; set; }
    public int TableId { get; set; }
    public int ShiftId { get; set; }
    public int CashRegisterTypeId { get; set; }
    public string CashRegisterTypeName { get; set; } = "";
    public int OpenedByOperatorId { get; set; }
    public string OpenedByOperatorName { get; set; } = "";
    public int OpenedByOperatorLevel { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string CustomerTaxId { get; set; } = "";
    public string CustomerTaxCountryCode { get; set; } = "AO";
    public string CustomerPhone { get; set; } = "";
    public string CustomerReference { get; set; } = "";
    public int SalesDocumentTypeId { get; set; }
    public int PriceListId { get; set; }
    /// <summary>Gross prices by product id that replace the catalogue price for this sale.</summary>
    public Dictionary<int, decimal> ProductPriceOverrides { get; set; } = [];
    public ParticipationAllocation? Participation { get; set; }
    public List<OrderLine> Lines { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsClosed { get; set; }
    public DateTime? ClosedAt { get; set; }
    public int ErpDocumentId { get; set; }
    public string SalesDocumentNumber { get; set; } = "";
    /// <summary>The fiscal series the sale's document numbers fall under, when the till knows it.</summary>
    public string FiscalSeries { get; set; } = "";
    public string FiscalHash { get; set; } = "";

    public decimal Total => Money.Round(Lines.Where(line => !line.IsRemoved).Sum(line => line.Total));
}

public sealed class OrderLine
{
    public Guid Id { get; set; }
    public int ProductId { get; set; }
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "UN";
    /// <summary>Base units in one sale unit (PVP2/PVP3 units sell several).</summary>
    public decimal UnitFactor { get; set; } = 1m;
    public int PriceLevel { get; set; } = 1;
    public decimal Quantity { get; set; }
    public decimal UnitGrossPrice { get; set; }
    public decimal VatRate { get; set; }
    public decimal DiscountPercent { get; set; }
    public string Notes { get; set; } = "";
    public List<ProductModifier> Modifiers { get; set; } = [];
    public bool IsRemoved { get; set; }
    /// <summary>Already sent to preparation; changing it then needs authorisation.</summary>
    public bool IsSent { get; set; }
    public bool IsReversal { get; set; }
    public bool SuppressStockMovement { get; set; }
    public string OnlineOrderId { get; set; } = "";
    public string OnlineOrderLineId { get; set; } = "";

    /// <summary>Modifier ids in ascending order, e.g. "3,7".</summary>
    public string ModifierSignature => string.Join(",", Modifiers.Select(modifier => modifier.Id).OrderBy(id => id));
    public decimal ModifiersTotal => Modifiers.Sum(modifier => modifier.TotalFor(Quantity));
    /// <summary>Quantity × unit price less the discount; the discount never touches modifiers.</summary>
    public decimal BaseTotal => Money.Round(Quantity * UnitGrossPrice) - Money.Round(Quantity * UnitGrossPrice * DiscountPercent / 100m);
    public decimal Total => BaseTotal + ModifiersTotal;
}
