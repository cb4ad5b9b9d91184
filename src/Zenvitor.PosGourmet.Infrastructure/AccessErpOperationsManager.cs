using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>A cash register type of the sub-unit (CAIXA_TIPO): the register a shift is opened on.</summary>
public sealed record ErpCashRegisterType(int Id, string Name, string Description);

/// <summary>
/// A shift of a workstation. CashTotal is the cash its documents left in the drawer (cash received
/// less change); a closed shift keeps the cash counted and its difference to opening plus cash.
/// </summary>
public sealed record ErpShiftSummary(int Id, int RegisterTypeId, string RegisterName, DateTime OpenedAt,
    decimal OpeningBalance, decimal CashTotal, bool Closed, decimal CountedCash, decimal Difference);

/// <summary>A payment received on a shift's document.</summary>
public sealed record ErpShiftMovement(int DocumentId, string DocumentNumber, DateTime IssuedAt, string PaymentMethod, decimal Amount);

/// <summary>Cash registers and shifts (TURNOS) of this workstation (POSTO, the machine name) in the configured sub-unit.</summary>
public sealed class AccessErpOperationsManager(ZenvitorErpConfiguration configuration)
{
    private const string ShiftQuery = """
        SELECT T.ID,T.CAIXA_TIPO_ID,C.NOME,T.DATA_ABERTURA,T.SALDO_INICIAL,T.FECHADO,T.VALOR_CONTADO,T.DIFERENCA
         FROM TURNOS AS T LEFT JOIN CAIXA_TIPO AS C ON T.CAIXA_TIPO_ID=C.ID
        """;

    private static string Workstation => Environment.MachineName;

    public IReadOnlyList<ErpCashRegisterType> ReadCashRegisterTypes()
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        return connection.Query(null, "SELECT ID,NOME,DESCRICAO FROM CAIXA_TIPO WHERE SUB_UNIDADE_ID=? AND INACTIVO=0 ORDER BY ID",
            reader => new ErpCashRegisterType(reader.Integer("ID"), reader.Text("NOME"), reader.Text("DESCRICAO")), configuration.WarehouseId);
    }

    /// <summary>The register type the POS options give this workstation (TipoCaixa), else the company's; 0 when none.</summary>
    public int ReadWorkstationCashRegisterTypeId()
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        return int.TryParse(Convert.ToString(connection.Scalar(null,
            "SELECT TOP 1 VALOR FROM POS_CONFIGURACAO WHERE CHAVE='TipoCaixa' AND (POSTO=? OR POSTO='') ORDER BY POSTO DESC",
            Workstation)), out int id) ? id : 0;
    }

    /// <summary>The shift open on this workstation, or null; without totals its CashTotal is 0.</summary>
    public ErpShiftSummary? ReadOpenShiftForSales(bool includeTotals)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        ErpShiftSummary? shift = connection.Query(null, ShiftQuery + " WHERE T.POSTO=? AND T.SUB_UNIDADE_ID=? AND T.FECHADO=0 ORDER BY T.ID DESC",
            Map, Workstation, configuration.WarehouseId).FirstOrDefault();
        return shift is not null && includeTotals ? WithTotals(shift) : shift;
    }

    /// <summary>Opens a shift on the register type for the user; a workstation holds one open shift at a time.</summary>
    public ErpShiftSummary OpenShift(ErpUserSession user, int registerTypeId, decimal openingBalance)
    {
        if (openingBalance < 0m) throw new InvalidOperationException("O fundo inicial não pode ser negativo.");
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, false);
        using OdbcTransaction transaction = connection.BeginTransaction();
        if (connection.Scalar(transaction, "SELECT TOP 1 ID FROM TURNOS WHERE POSTO=? AND SUB_UNIDADE_ID=? AND FECHADO=0",
                Workstation, configuration.WarehouseId) is { } open)
            throw new InvalidOperationException($"Já existe o turno #{open} aberto neste posto.");
        if (connection.Scalar(transaction, "SELECT ID FROM CAIXA_TIPO WHERE ID=? AND SUB_UNIDADE_ID=? AND INACTIVO=0",
                registerTypeId, configuration.WarehouseId) is null)
            throw new InvalidOperationException($"O tipo de caixa {registerTypeId} não existe nesta subunidade.");
        int id = connection.Insert(transaction, """
            INSERT INTO TURNOS (CAIXA_TIPO_ID,SUB_UNIDADE_ID,POSTO,UTILIZADOR_ID,DATA_ABERTURA,SALDO_INICIAL,FECHADO)
             VALUES (?,?,?,?,?,?,0)
            """, registerTypeId, configuration.WarehouseId, Workstation, user.Id, Now(), openingBalance);
        transaction.Commit();
        return Read(connection, id);
    }

    /// <summary>Closes an open shift with the cash counted; the difference is counted less opening balance and cash total.</summary>
    public ErpShiftSummary CloseShift(ErpUserSession user, int shiftId, decimal countedCash)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, false);
        ErpShiftSummary shift = WithTotals(Read(connection, shiftId));
        if (shift.Closed) throw new InvalidOperationException($"O turno #{shiftId} já está fechado.");
        decimal difference = countedCash - shift.OpeningBalance - shift.CashTotal;
        if (connection.Execute(null, """
                UPDATE TURNOS SET FECHADO=1,DATA_FECHO=?,UTILIZADOR_FECHO_ID=?,VALOR_CONTADO=?,DIFERENCA=? WHERE ID=? AND FECHADO=0
                """, Now(), user.Id, countedCash, difference, shiftId) == 0)
            throw new InvalidOperationException($"O turno #{shiftId} já está fechado.");
        return shift with { Closed = true, CountedCash = countedCash, Difference = difference };
    }

    /// <summary>The payments received on the shift's documents that are not cancelled, in issue order.</summary>
    public IReadOnlyList<ErpShiftMovement> ReadShiftMovements(int shiftId)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        return connection.Query(null, """
            SELECT F.ID,F.DOCUMENTO,F.DATA_SISTEMA,P.DESCRICAO,FP.VALOR
             FROM (FACTURAS_PAGAMENTOS AS FP INNER JOIN FACTURAS AS F ON FP.FACTURA_ID=F.ID)
             INNER JOIN FORMAS_PAGAMENTO AS P ON FP.FORMA_PAGAMENTO_ID=P.ID
             WHERE F.TURNO_ID=? AND F.ANULADO=0 ORDER BY F.ID,FP.ID
            """, reader => new ErpShiftMovement(reader.Integer("ID"), reader.Text("DOCUMENTO"), reader.Date("DATA_SISTEMA"),
            reader.Text("DESCRICAO"), reader.Amount("VALOR")), shiftId);
    }

    private static ErpShiftSummary Read(OdbcConnection connection, int id) =>
        connection.Query(null, ShiftQuery + " WHERE T.ID=?", Map, id).FirstOrDefault()
        ?? throw new InvalidOperationException($"O turno #{id} não existe no ERP.");

    private ErpShiftSummary WithTotals(ErpShiftSummary shift) =>
        shift with { CashTotal = new AccessErpReportReader(configuration).ReadShiftFigures(shift.Id).Cash };

    private static ErpShiftSummary Map(OdbcDataReader reader) => new(reader.Integer("ID"), reader.Integer("CAIXA_TIPO_ID"),
        reader.Text("NOME"), reader.Date("DATA_ABERTURA"), reader.Amount("SALDO_INICIAL"), 0m, reader.Flag("FECHADO"),
        reader.Amount("VALOR_CONTADO"), reader.Amount("DIFERENCA"));

    /// <summary>To the second, as the ERP keeps times.</summary>
    private static DateTime Now() => new(DateTime.Now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
}
