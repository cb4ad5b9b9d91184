using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// The sale engine's state with the catalogue read from the ERP on each load and the tickets kept
/// in the local repository; only the given rooms and tables are exposed, and nothing of the
/// catalogue is written locally.
/// </summary>
public sealed class ErpCatalogOverlayRepository(IPosRepository local, AccessErpCatalogReader catalog,
    IReadOnlyList<Room> rooms, IReadOnlyList<DiningTable> tables) : IPosRepository
{
    public PosState Load()
    {
        PosState state = local.Load();
        ErpCatalog erp = catalog.Read();
        state.Products = [.. erp.Products];
        state.PaymentMethods = [.. erp.PaymentMethods];
        state.SalesDocumentTypes = [.. erp.SalesDocumentTypes];
        state.Rooms = [.. rooms];
        state.Tables = [.. tables];
        return state;
    }

    public void Save(PosState state) => local.Save(new PosState { Accounts = state.Accounts });
}
