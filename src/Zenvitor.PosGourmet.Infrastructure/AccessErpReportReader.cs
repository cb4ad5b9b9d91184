/*
 * Reads issued documents (FACTURAS) and sales figures for printing and the dashboard. ReadDocument
 * builds one document from five queries on a single connection: company, lines, VAT summary and
 * payments, then the header, which throws when the document is missing. Day and shift figures
 * share Figures, which puts a WHERE fragment and its parameters into three aggregate queries.
 * AccessErpOperationsManager uses ReadShiftFigures to get a shift's cash total.
 */
using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>The company data a document carries in its header (EMPRESA).</summary>
public sealed record ErpCompanyHeader(string Name, string TaxId, string Address, string City, string Phone);

/// <summary>A line of an issued document; Total is with VAT, after the discount.</summary>
public sealed record ErpDocumentLine(string Code, string Description, string Unit, decimal Quantity, decimal UnitPrice,
    decimal DiscountPercent, decimal VatRate, decimal Total);

/// <summary>A document's VAT per rate: the taxable base and its VAT.</summary>
public sealed record ErpVatSummaryLine(decimal Rate, decimal Base, decimal Vat);

/// <summary>
/// A payment method's description and the amount paid with it.
/// </summary>
public sealed record ErpDocumentPayment(string Method, decimal Amount);

/// <summary>An issued document as it is printed: header, lines not removed, totals, VAT summary, payments and hash.</summary>
public sealed record ErpDocument(int Id, string Number, string TypeCode, string TypeDescription, DateTime IssuedAt,
    ErpCompanyHeader Company, string CustomerName, string CustomerTaxId, string CustomerPhone, string OperatorName,
    IReadOnlyList<ErpDocumentLine> Lines, IReadOnlyList<ErpVatSummaryLine> VatSummary, IReadOnlyList<ErpDocumentPayment> Payments,
    decimal NetTotal, decimal VatTotal, decimal DiscountTotal, decimal Total, decimal Paid, decimal Change, string Hash,
    bool Cancelled);

/// <summary>A document as the dashboard lists it.</summary>
public sealed record ErpDocumentSummary(int Id, string Number, string TypeCode, DateTime IssuedAt, string CustomerName,
    decimal Total, bool Cancelled);

/// <summary>
/// Sales figures of a day or a shift: sales documents (credit notes subtract), payments received per
/// method and the cash they left in the drawer (cash received less change). Cancelled documents count in none.
/// </summary>
public sealed record ErpSalesFigures(int Documents, decimal Total, decimal VatTotal, decimal Cash,
    IReadOnlyList<ErpDocumentPayment> Payments);

/// <summary>Reads issued documents (FACTURAS) for printing and the dashboard.</summary>
public sealed class AccessErpReportReader(ZenvitorErpConfiguration configuration)
{
    /// <summary>
    /// Assembles the printable document.
    /// </summary>
    public ErpDocument ReadDocument(int id)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        // Uses the first EMPRESA row by ID; when there is none the header is blank rather than an
        // error.
        ErpCompanyHeader company = connection.Query(null, "SELECT TOP 1 NOME,NIF,MORADA,LOCALIDADE,TELEFONE FROM EMPRESA ORDER BY ID",
            reader => new ErpCompanyHeader(reader.Text("NOME"), reader.Text("NIF"), reader.Text("MORADA"), reader.Text("LOCALIDADE"),
                reader.Text("TELEFONE"))).FirstOrDefault() ?? new("", "", "", "", "");
        // Lines marked REMOVIDA are left out, and the rest keep their LINHA order.
        List<ErpDocumentLine> lines = connection.Query(null, """
            SELECT ARTIGO,DESIGNACAO,UNIDADE,QUANTIDADE,PRECO_UNITARIO,DESCONTO_PERCENTAGEM,TAXA_IVA,TOTAL FROM FACTURAS_LINHAS
             WHERE FACTURA_ID=? AND REMOVIDA=0 ORDER BY LINHA
            """, reader => new ErpDocumentLine(reader.Text("ARTIGO"), reader.Text("DESIGNACAO"), reader.Text("UNIDADE"),
            reader.Amount("QUANTIDADE"), reader.Amount("PRECO_UNITARIO"), reader.Amount("DESCONTO_PERCENTAGEM"),
            reader.Amount("TAXA_IVA"), reader.Amount("TOTAL")), id);
        // Groups the same non-removed lines by rate, summing ILIQUIDO as the base; lines at 23
        // with bases 10 and 5 give one row: rate 23, base 15.
        List<ErpVatSummaryLine> vat = connection.Query(null, """
            SELECT TAXA_IVA,Sum(ILIQUIDO) AS Base,Sum(VALOR_IVA) AS Iva FROM FACTURAS_LINHAS
             WHERE FACTURA_ID=? AND REMOVIDA=0 GROUP BY TAXA_IVA ORDER BY TAXA_IVA
            """, reader => new ErpVatSummaryLine(reader.Amount("TAXA_IVA"), reader.Amount("Base"), reader.Amount("Iva")), id);
        // Payments in the order they were recorded, one row per payment record.
        List<ErpDocumentPayment> payments = connection.Query(null, """
            SELECT P.DESCRICAO,FP.VALOR FROM FACTURAS_PAGAMENTOS AS FP INNER JOIN FORMAS_PAGAMENTO AS P ON FP.FORMA_PAGAMENTO_ID=P.ID
             WHERE FP.FACTURA_ID=? ORDER BY FP.ID
            """, reader => new ErpDocumentPayment(reader.Text("DESCRICAO"), reader.Amount("VALOR")), id);
        // Runs last, so for an unknown id the queries above just return empty lists before this
        // throws. The inner join with FACTURAS_TIPO also makes a document without a type row look
        // missing, while the left join on UTILIZADOR keeps documents whose operator is not found.
        return connection.Query(null, """
            SELECT F.DOCUMENTO,F.DATA_SISTEMA,F.CLIENTE_NOME,F.CLIENTE_NIF,F.CLIENTE_TELEFONE,F.TOTAL_ILIQUIDO,F.TOTAL_IVA,
             F.TOTAL_DESCONTO,F.TOTAL,F.TOTAL_PAGO,F.TROCO,F.HASH,F.ANULADO,T.TIPO,T.DESCRICAO,U.NOME
             FROM (FACTURAS AS F INNER JOIN FACTURAS_TIPO AS T ON F.FACTURA_TIPO_ID=T.ID) LEFT JOIN UTILIZADOR AS U ON F.UTILIZADOR_ID=U.ID
             WHERE F.ID=?
            """, reader => new ErpDocument(id, reader.Text("DOCUMENTO"), reader.Text("TIPO"), reader.Text("DESCRICAO"),
            reader.Date("DATA_SISTEMA"), company, reader.Text("CLIENTE_NOME"), reader.Text("CLIENTE_NIF"),
            reader.Text("CLIENTE_TELEFONE"), reader.Text("NOME"), lines, vat, payments, reader.Amount("TOTAL_ILIQUIDO"),
            reader.Amount("TOTAL_IVA"), reader.Amount("TOTAL_DESCONTO"), reader.Amount("TOTAL"), reader.Amount("TOTAL_PAGO"),
            reader.Amount("TROCO"), reader.Text("HASH"), reader.Flag("ANULADO")), id).FirstOrDefault()
            ?? throw new InvalidOperationException($"O documento {id} não existe no Zenvitor ERP.");
    }

    /// <summary>The documents the sub-unit issued on the day, newest first.</summary>
    public IReadOnlyList<ErpDocumentSummary> ReadDocuments(DateTime day)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        // Filters on DATA from midnight up to the next midnight, so the time of the day argument
        // is ignored; cancelled documents are included and flagged.
        return connection.Query(null, """
            SELECT F.ID,F.DOCUMENTO,T.TIPO,F.DATA_SISTEMA,F.CLIENTE_NOME,F.TOTAL,F.ANULADO
             FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS T ON F.FACTURA_TIPO_ID=T.ID
             WHERE F.SUB_UNIDADE_ID=? AND F.DATA>=? AND F.DATA<? ORDER BY F.ID DESC
            """, reader => new ErpDocumentSummary(reader.Integer("ID"), reader.Text("DOCUMENTO"), reader.Text("TIPO"),
            reader.Date("DATA_SISTEMA"), reader.Text("CLIENTE_NOME"), reader.Amount("TOTAL"), reader.Flag("ANULADO")),
            configuration.WarehouseId, day.Date, day.Date.AddDays(1));
    }

    /// <summary>
    /// Uses the same midnight-to-midnight range on DATA as ReadDocuments, limited to the configured
    /// sub-unit.
    /// </summary>
    public ErpSalesFigures ReadDayFigures(DateTime day) =>
        Figures("F.SUB_UNIDADE_ID=? AND F.DATA>=? AND F.DATA<?", configuration.WarehouseId, day.Date, day.Date.AddDays(1));

    /// <summary>
    /// Filters only by shift, so every document of the shift counts.
    /// </summary>
    public ErpSalesFigures ReadShiftFigures(int shiftId) => Figures("F.TURNO_ID=?", shiftId);

    /// <summary>
    /// The fragment refers to FACTURAS as F and its ? placeholders take values in order. The three
    /// queries each bind the same values, so every query must use the fragment exactly once.
    /// </summary>
    private ErpSalesFigures Figures(string where, params object?[] values)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        // Only types whose DOCUMENTO_SAFT is 'SalesInvoices' count, and each amount is multiplied
        // by the type's MOVIMENTO_FINANCEIRO. An invoice of 50 with factor 1 and a credit note of
        // 20 with factor -1 give Total 30, while Documents counts both. The aggregate returns a
        // single row, so Single holds.
        var sales = connection.Query(null, $"""
            SELECT Count(F.ID) AS Documentos,Sum(F.TOTAL*T.MOVIMENTO_FINANCEIRO) AS Total,Sum(F.TOTAL_IVA*T.MOVIMENTO_FINANCEIRO) AS Iva
             FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS T ON F.FACTURA_TIPO_ID=T.ID
             WHERE F.ANULADO=0 AND T.DOCUMENTO_SAFT='SalesInvoices' AND {where}
            """, reader => (Count: reader.Integer("Documentos"), Total: reader.Amount("Total"), Vat: reader.Amount("Iva")), values).Single();
        // Sums payments per method over all non-cancelled documents matching the filter, whatever
        // their type. Rows whose CODIGO_SAFT is "NU" are flagged as cash.
        var payments = connection.Query(null, $"""
            SELECT P.ID,P.DESCRICAO,P.CODIGO_SAFT,Sum(FP.VALOR) AS Valor
             FROM (FACTURAS_PAGAMENTOS AS FP INNER JOIN FACTURAS AS F ON FP.FACTURA_ID=F.ID)
             INNER JOIN FORMAS_PAGAMENTO AS P ON FP.FORMA_PAGAMENTO_ID=P.ID
             WHERE F.ANULADO=0 AND {where} GROUP BY P.ID,P.DESCRICAO,P.CODIGO_SAFT ORDER BY P.ID
            """, reader => (Cash: reader.Text("CODIGO_SAFT") == "NU", Payment: new ErpDocumentPayment(reader.Text("DESCRICAO"),
            reader.Amount("Valor"))), values);
        // Change given back on the same non-cancelled documents, subtracted from the cash received
        // below.
        decimal change = Convert.ToDecimal(connection.Scalar(null, $"SELECT Sum(F.TROCO) FROM FACTURAS AS F WHERE F.ANULADO=0 AND {where}", values) ?? 0m);
        // Cash received of 60 and 40 with change of 10 gives Cash 90; payments of every method are
        // listed in method id order.
        return new(sales.Count, sales.Total, sales.Vat, payments.Where(row => row.Cash).Sum(row => row.Payment.Amount) - change,
            payments.Select(row => row.Payment).ToList());
    }
}
