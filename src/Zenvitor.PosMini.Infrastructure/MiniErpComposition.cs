using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosMini.Infrastructure;

/// <summary>Composes the Mini catalog/local persistence without changing POS Gourmet runtime.</summary>
public static class MiniErpComposition
{
    /// <summary>Stable synthetic POS location. Negative IDs cannot collide with ERP rows.</summary>
    public const int VirtualRoomId = -20001;

    /// <summary>Stable synthetic table/balcony for the quick-sale counter.</summary>
    public const int VirtualTableId = -20001;

    /// <summary>Creates repository with ERP products/taxes and local sales tickets/keys.</summary>
    public static IPosRepository CreateRepository(ZenvitorErpConfiguration configuration, ErpUserSession session)
    {
        // One sales file per company under the Mini storage root; for example, company 7 gives
        // empresa-7-vendas.json.
        string path = Path.Combine(MiniStorage.Root, $"empresa-{configuration.CompanyId}-vendas.json");
        JsonPosRepository local = new(path, false);
        Room room = new() { Id = VirtualRoomId, Name = "POS Mini", Description = "Balcão de venda rápida" };
        DiningTable table = new() { Id = VirtualTableId, RoomId = VirtualRoomId, RoomName = room.Name, Name = "Balcão" };
        AccessErpCatalogReader catalog = new(configuration, session);
        // Products and taxes come from the ERP and tickets from the local file, with only the
        // single virtual room and table exposed.
        return new ErpCatalogOverlayRepository(local, catalog, [room], [table]);
    }
}
