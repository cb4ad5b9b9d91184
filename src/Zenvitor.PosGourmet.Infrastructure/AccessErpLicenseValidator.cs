using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>The ERP's POS licence: a licence of the company's NIF in force, whose POSTOS seats workstations take (LICENCA_POSTOS).</summary>
public sealed class AccessErpLicenseValidator(ZenvitorErpConfiguration configuration)
{
    /// <summary>
    /// Registers this workstation (its machine name) under the licence the first time, on a free
    /// seat; refuses when the ERP holds no licence in force or every seat is taken.
    /// </summary>
    public void EnsureCurrentWorkstationRegistered()
    {
        string workstation = Environment.MachineName;
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, false);
        using OdbcTransaction transaction = connection.BeginTransaction();
        var licence = connection.Query(transaction, """
            SELECT L.ID,L.POSTOS,L.VALIDADE FROM LICENCA AS L INNER JOIN EMPRESA AS E ON L.NIF=E.NIF
             WHERE Len(Trim(L.CHAVE & ''))>0 ORDER BY L.VALIDADE DESC
            """, reader => (Id: reader.Integer("ID"), Seats: reader.Integer("POSTOS"), ValidUntil: reader.Date("VALIDADE")))
            .FirstOrDefault(row => row.ValidUntil >= DateTime.Today);
        if (licence.Id == 0)
            throw new InvalidOperationException("O Zenvitor ERP não tem uma licença do POS em vigor para esta empresa. Contacte o suporte Zenvitor.");
        if (connection.Scalar(transaction, "SELECT TOP 1 ID FROM LICENCA_POSTOS WHERE LICENCA_ID=? AND POSTO=?", licence.Id, workstation) is not null)
            return;
        int taken = Convert.ToInt32(connection.Scalar(transaction, "SELECT Count(*) FROM LICENCA_POSTOS WHERE LICENCA_ID=?", licence.Id));
        if (taken >= licence.Seats)
            throw new InvalidOperationException($"A licença do POS não tem postos livres ({taken} de {licence.Seats} em uso): o posto {workstation} não pode ser registado. Contacte o suporte Zenvitor.");
        connection.Execute(transaction, "INSERT INTO LICENCA_POSTOS (LICENCA_ID,POSTO,DATA_REGISTO) VALUES (?,?,?)", licence.Id, workstation, DateTime.Now);
        transaction.Commit();
    }
}
