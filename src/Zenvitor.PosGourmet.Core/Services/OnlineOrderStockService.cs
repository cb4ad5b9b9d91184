/*
 * Builds a stock state for each distinct product in an online order. Products that do not control
 * stock are marked NotControlled with no quantity. Stock-controlled products are read in one batch
 * from the reader. If that read fails, every controlled product is marked Unavailable and carries
 * the exception message.
 */
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Services;

public sealed class OnlineOrderStockService
{
    private readonly IOnlineOrderStockReader _reader;

    public OnlineOrderStockService(IOnlineOrderStockReader reader)
    {
        _reader = reader;
    }

    public IReadOnlyDictionary<int, OnlineOrderStockState> ReadCurrent(
        IReadOnlyCollection<Product> products)
    {
        // Keeps the first product for each id, because ToDictionary would throw on a duplicate
        // key.
        var uniqueProducts = products
            .GroupBy(product => product.Id)
            .Select(group => group.First())
            .ToList();

        var result = uniqueProducts
            .Where(product => !product.ControlsStock)
            .ToDictionary(
                product => product.Id,
                product => new OnlineOrderStockState(
                    product.Id,
                    OnlineOrderStockReadStatus.NotControlled,
                    null,
                    _reader.WarehouseId,
                    ""));

        var controlled = uniqueProducts
            .Where(product => product.ControlsStock)
            .ToList();

        // The reader is not called when no product controls stock.
        if (controlled.Count == 0)
        {
            return result;
        }

        try
        {
            var stock = _reader.ReadCurrentStock(controlled);
            foreach (var product in controlled)
            {
                result[product.Id] = new OnlineOrderStockState(
                    product.Id,
                    OnlineOrderStockReadStatus.Controlled,
                    stock.TryGetValue(product.Id, out var quantity) ? quantity : 0m,
                    _reader.WarehouseId,
                    "");
            }
        }
        catch (Exception exception)
        {
            foreach (var product in controlled)
            {
                result[product.Id] = new OnlineOrderStockState(
                    product.Id,
                    OnlineOrderStockReadStatus.Unavailable,
                    null,
                    _reader.WarehouseId,
                    exception.Message);
            }
        }

        return result;
    }
}
