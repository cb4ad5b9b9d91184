using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>What of an issued document a credit note may still return.</summary>
public sealed class AccessErpCreditNoteManager(ZenvitorErpConfiguration configuration)
{
    /// <summary>
    /// The document's product lines with the quantity its credit notes (documents issued on it, not
    /// cancelled) have not yet returned, as lines of a credit note. Refused for a cancelled document,
    /// one that is not a debit (a credit note, a receipt) or one already returned whole.
    /// </summary>
    public IReadOnlyList<OrderLine> ReadCreditableLines(int documentId)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        var source = connection.Query(null, """
            SELECT F.DOCUMENTO,F.ANULADO,T.MOVIMENTO_FINANCEIRO,T.DOCUMENTO_LIQUIDACAO
             FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS T ON F.FACTURA_TIPO_ID=T.ID WHERE F.ID=?
            """, reader => (Number: reader.Text("DOCUMENTO"), Refused: reader.Flag("ANULADO") || reader.Integer("MOVIMENTO_FINANCEIRO") <= 0
                || reader.Flag("DOCUMENTO_LIQUIDACAO")), documentId).FirstOrDefault();
        if (source.Number is null) throw new InvalidOperationException($"O documento {documentId} não existe no Zenvitor ERP.");
        if (source.Refused) throw new InvalidOperationException($"O documento {source.Number} não admite nota de crédito.");
        Dictionary<int, decimal> returned = connection.Query(null, """
            SELECT L.PRODUTO_ID,Sum(L.QUANTIDADE) AS Quantidade FROM FACTURAS_LINHAS AS L INNER JOIN FACTURAS AS F ON L.FACTURA_ID=F.ID
             WHERE F.DOCUMENTO_ORIGEM_ID=? AND F.ANULADO=0 AND L.REMOVIDA=0 AND L.PRODUTO_ID>0 GROUP BY L.PRODUTO_ID
            """, reader => (Product: reader.Integer("PRODUTO_ID"), Quantity: reader.Amount("Quantidade")), documentId)
            .ToDictionary(row => row.Product, row => row.Quantity);
        List<OrderLine> lines = [];
        foreach (OrderLine line in connection.Query(null, """
            SELECT PRODUTO_ID,ARTIGO,DESIGNACAO,UNIDADE,QUANTIDADE,PRECO_UNITARIO,DESCONTO_PERCENTAGEM,TAXA_IVA FROM FACTURAS_LINHAS
             WHERE FACTURA_ID=? AND REMOVIDA=0 AND PRODUTO_ID>0 ORDER BY LINHA
            """, reader => new OrderLine
            {
                Id = Guid.NewGuid(), ProductId = reader.Integer("PRODUTO_ID"), Code = reader.Text("ARTIGO"),
                Description = reader.Text("DESIGNACAO"), Unit = reader.Text("UNIDADE"), Quantity = reader.Amount("QUANTIDADE"),
                UnitGrossPrice = reader.Amount("PRECO_UNITARIO"), DiscountPercent = reader.Amount("DESCONTO_PERCENTAGEM"),
                VatRate = reader.Amount("TAXA_IVA")
            }, documentId))
        {
            // Earlier returns of a product are taken off its lines in document order.
            decimal taken = Math.Min(line.Quantity, returned.TryGetValue(line.ProductId, out decimal left) ? left : 0m);
            returned[line.ProductId] = left - taken;
            line.Quantity -= taken;
            if (line.Quantity > 0m) lines.Add(line);
        }
        return lines.Count > 0 ? lines : throw new InvalidOperationException($"O documento {source.Number} já foi todo creditado.");
    }
}
