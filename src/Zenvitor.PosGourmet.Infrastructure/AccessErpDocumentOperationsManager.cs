/*
 * Cancels an issued ERP document inside one ODBC transaction. It checks the document, flags it
 * cancelled with the user, date and reason, and reverses every stock movement the document
 * recorded. A refusal or error before Commit leaves the transaction uncommitted, so disposing of
 * it rolls everything back.
 */
using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Cancels issued documents in the ERP.</summary>
public sealed class AccessErpDocumentOperationsManager(ZenvitorErpConfiguration configuration)
{
    /// <summary>
    /// Marks the document cancelled with who, when and why, and returns the stock it moved. Refused
    /// when it is already cancelled, locked in the ERP or another document (a credit note, a
    /// receipt) still stands on it.
    /// </summary>
    public void Cancel(int documentId, ErpUserSession user, string reason)
    {
        // The reason is checked before any connection is opened.
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Indique o motivo da anulação.");
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, false);
        using OdbcTransaction transaction = connection.BeginTransaction();
        // A missing row yields the default tuple, whose Number is null, and the next check relies
        // on that to detect an unknown id.
        var document = connection.Query(transaction, "SELECT DOCUMENTO,ANULADO,BLOQUEADO FROM FACTURAS WHERE ID=?",
            reader => (Number: reader.Text("DOCUMENTO"), Cancelled: reader.Flag("ANULADO"), Locked: reader.Flag("BLOQUEADO")), documentId)
            .FirstOrDefault();
        if (document.Number is null) throw new InvalidOperationException($"O documento {documentId} não existe no Zenvitor ERP.");
        if (document.Cancelled) throw new InvalidOperationException($"O documento {document.Number} já está anulado.");
        if (document.Locked) throw new InvalidOperationException($"O documento {document.Number} está bloqueado no Zenvitor ERP.");
        // Any non-cancelled document issued on this one blocks the cancel, and its number is
        // reported.
        if (connection.Scalar(transaction, "SELECT TOP 1 DOCUMENTO FROM FACTURAS WHERE DOCUMENTO_ORIGEM_ID=? AND ANULADO=0", documentId) is { } other)
            throw new InvalidOperationException($"O documento {document.Number} tem o documento {other} emitido sobre ele; anule-o primeiro.");
        // One timestamp serves the cancellation and all the reversing movements.
        DateTime now = DateTime.Now;
        connection.Execute(transaction, "UPDATE FACTURAS SET ANULADO=1,ANULACAO_MOTIVO=?,ANULACAO_UTILIZADOR_ID=?,ANULACAO_DATA=? WHERE ID=?",
            reason.Trim(), user.Id, now, documentId);
        var moves = connection.Query(transaction, "SELECT PRODUTO_ID,SUB_UNIDADE_ID,UNIDADE_ID,QUANTIDADE FROM STOCK_MOVIMENTOS WHERE FACTURA_ID=?",
            reader => (Product: reader.Integer("PRODUTO_ID"), SubUnit: reader.Integer("SUB_UNIDADE_ID"), Unit: reader.Value("UNIDADE_ID"),
                Quantity: reader.Amount("QUANTIDADE")), documentId);
        foreach (var move in moves)
        {
            // Stock moves by the opposite of each recorded movement, so a recorded -2 adds 2 back
            // to that product's sub-unit stock.
            connection.Execute(transaction, "UPDATE PRODUTOS_SUBUNIDADE SET STOCK=STOCK-? WHERE PRODUTO_ID=? AND SUB_UNIDADE_ID=?",
                move.Quantity, move.Product, move.SubUnit);
            // A mirror movement with the negated quantity is recorded under the same document, so
            // each product's movements for the document net to zero.
            connection.Execute(transaction, """
                INSERT INTO STOCK_MOVIMENTOS (FACTURA_ID,PRODUTO_ID,SUB_UNIDADE_ID,UNIDADE_ID,DATA,QUANTIDADE) VALUES (?,?,?,?,?,?)
                """, documentId, move.Product, move.SubUnit, move.Unit, now, -move.Quantity);
        }
        // Only here do the cancellation flag and the reversals become permanent.
        transaction.Commit();
    }
}
