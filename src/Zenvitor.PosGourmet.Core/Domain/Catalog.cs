namespace Zenvitor.PosGourmet.Core.Domain;

public sealed class Product
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    /// <summary>The ERP's older article key, searched like Code.</summary>
    public string LegacyKey { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Name { get; set; } = "";
    public string SecondaryName { get; set; } = "";
    public string StockBarcode { get; set; } = "";
    public string WholesaleBarcode { get; set; } = "";
    public string RetailBarcode { get; set; } = "";
    public string EanBarcode { get; set; } = "";
    public string Unit { get; set; } = "UN";
    /// <summary>Sale price with VAT included.</summary>
    public decimal GrossPrice { get; set; }
    public decimal VatRate { get; set; }
    public decimal Stock { get; set; }
    public bool ControlsStock { get; set; }
    public bool IsAvailable { get; set; } = true;
    public bool IsFavorite { get; set; }
    public bool IsHighlighted { get; set; }
    public List<ProductModifier> Modifiers { get; set; } = [];
}

/// <summary>An extra charged per unit of the line it is added to; mandatory unless IsOptional.</summary>
public sealed record ProductModifier
{
    public int Id { get; set; }
    public string Description { get; set; } = "";
    /// <summary>Gross price per unit of the line.</summary>
    public decimal Price { get; set; }
    public decimal VatRate { get; set; }
    public bool IsOptional { get; set; }

    public decimal TotalFor(decimal quantity) => Money.Round(Price * quantity);
}

public sealed class PaymentMethod
{
    public int Id { get; set; }
    public string DisplayName { get; set; } = "";
}

public sealed class SalesDocumentType
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Abbreviation { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>Posts to the customer's current account instead of being paid at once.</summary>
    public bool IsCurrentAccount { get; set; }
    public bool RequiresSettlement { get; set; }
    /// <summary>The document must be paid at the till when it is closed.</summary>
    public bool PaymentRequired { get; set; }
    /// <summary>Article code of the line that moves a co-payment to the entity's document.</summary>
    public string ParticipationLedgerCode { get; set; } = "";
}

public sealed class Room
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

public sealed class DiningTable
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int RoomId { get; set; }
    public string RoomName { get; set; } = "";
}
