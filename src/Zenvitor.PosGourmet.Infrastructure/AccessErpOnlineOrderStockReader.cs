using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>The current stock of products in the configured sub-unit, for online orders.</summary>
public sealed class AccessErpOnlineOrderStockReader(ZenvitorErpConfiguration configuration) : IOnlineOrderStockReader
{
    public int WarehouseId => configuration.WarehouseId;

    /// <summary>Products with no stock record in the sub-unit are left out.</summary>
    public IReadOnlyDictionary<int, decimal> ReadCurrentStock(IReadOnlyCollection<Product> products)
    {
        int[] ids = products.Select(product => product.Id).Distinct().ToArray();
        if (ids.Length == 0) return new Dictionary<int, decimal>();
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        return connection.Query(null, $"SELECT PRODUTO_ID,STOCK FROM PRODUTOS_SUBUNIDADE WHERE SUB_UNIDADE_ID=? AND PRODUTO_ID IN ({string.Join(",", ids.Select(_ => "?"))})",
            reader => (Id: reader.Integer("PRODUTO_ID"), Stock: reader.Amount("STOCK")), [WarehouseId, .. ids])
            .ToDictionary(row => row.Id, row => row.Stock);
    }
}
