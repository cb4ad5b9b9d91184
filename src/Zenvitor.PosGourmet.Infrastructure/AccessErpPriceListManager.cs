using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// A product's three price levels (with VAT) in a price list; levels 2 and 3 sell in their own unit,
/// which holds Factor units of level 1's. A level without price, unit or factor is not offered.
/// </summary>
public sealed record ErpProductPrice(int ProductId, int PriceListId, decimal GrossPrice1, string Unit1, decimal GrossPrice2,
    string Unit2, decimal Factor2, decimal GrossPrice3, string Unit3, decimal Factor3);

/// <summary>Price lists are the sub-units' prices (PRODUTOS_SUBUNIDADE): a list's id is its sub-unit's.</summary>
public sealed class AccessErpPriceListManager(ZenvitorErpConfiguration configuration)
{
    /// <summary>The product's levels in the list; they are the same for every profile.</summary>
    public ErpProductPrice ReadProductPrice(int productId, int priceListId, int profileId)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        return connection.Query(null, """
            SELECT S.PVP1,S.PVP2,S.PVP3,P.UNIDADE,P.UNIDADE2,P.FACTOR2,P.UNIDADE3,P.FACTOR3
             FROM PRODUTOS AS P INNER JOIN PRODUTOS_SUBUNIDADE AS S ON S.PRODUTO_ID=P.ID WHERE P.ID=? AND S.SUB_UNIDADE_ID=?
            """, reader => new ErpProductPrice(productId, priceListId, reader.Amount("PVP1"), reader.Text("UNIDADE"),
            reader.Amount("PVP2"), reader.Text("UNIDADE2"), reader.Amount("FACTOR2"), reader.Amount("PVP3"),
            reader.Text("UNIDADE3"), reader.Amount("FACTOR3")), productId, priceListId).FirstOrDefault()
            ?? throw new InvalidOperationException($"O artigo {productId} não tem preço na lista {priceListId}.");
    }
}
