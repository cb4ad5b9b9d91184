/*
 * Reads current stock for given products from one warehouse, returning decimal quantities keyed by
 * int.
 */
using System.Collections.Generic;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Contracts;

public interface IOnlineOrderStockReader
{
    int WarehouseId { get; }

    IReadOnlyDictionary<int, decimal> ReadCurrentStock(
        IReadOnlyCollection<Product> products);
}
