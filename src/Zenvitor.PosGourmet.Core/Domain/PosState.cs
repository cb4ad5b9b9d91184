namespace Zenvitor.PosGourmet.Core.Domain;

/// <summary>Everything the sale engine works on, loaded and saved whole by IPosRepository.</summary>
public sealed class PosState
{
    public List<Account> Accounts { get; set; } = [];
    public List<Product> Products { get; set; } = [];
    public List<PaymentMethod> PaymentMethods { get; set; } = [];
    public List<SalesDocumentType> SalesDocumentTypes { get; set; } = [];
    public List<Room> Rooms { get; set; } = [];
    public List<DiningTable> Tables { get; set; } = [];
}
