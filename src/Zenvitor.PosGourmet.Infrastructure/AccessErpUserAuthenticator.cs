using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// The signed-in ERP user of a company. Levels: 1 operator, 2 cash supervisor, 3 manager,
/// 4 administrator; a missing sub-unit reads as sub-unit 1.
/// </summary>
public sealed record ErpUserSession(int Id, string LoginName, string DisplayName, int Level, int ProfileId,
    string DisplayRole, int SubUnitId, int CashRegisterTypeId, string SubUnitName)
{
    public int UserId => Id;
    public int CompanyId { get; init; }
    public bool CanManageCatalog => Level >= 3;
    public bool CanAccessReports => Level >= 2;
}

/// <summary>Checks ERP users' credentials against their passwords as the ERP stores them.</summary>
public sealed class AccessErpUserAuthenticator(ZenvitorErpConfiguration configuration)
{
    /// <summary>Signs an operator in at the till.</summary>
    public ErpUserSession Authenticate(string loginName, string password) =>
        Find(loginName, password) ?? throw new UnauthorizedAccessException("Utilizador ou palavra-passe inválidos.");

    /// <summary>Identifies a supervisor approving an operation; what the supervisor may approve is checked apart.</summary>
    public ErpUserSession AuthenticateSupervisor(string loginName, string password) =>
        Find(loginName, password) ?? throw new UnauthorizedAccessException("Credenciais do supervisor inválidas.");

    /// <summary>Only people (LOGIN_TIPO 0) who use the POS; the password must match exactly, case included.</summary>
    private ErpUserSession? Find(string loginName, string password)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        using OdbcCommand command = new("""
            SELECT TOP 1 U.ID,U.LOGIN_NOME,U.LOGIN_SENHA,U.NOME,U.NIVEL_ID,U.PERFIL,U.SUBUNIDADE_ID,U.CAIXA_TIPO_ID,
             P.NOME AS PerfilNome,S.NOME AS SubUnidadeNome
             FROM (UTILIZADOR AS U LEFT JOIN UTILIZADOR_PERFIL AS P ON U.PERFIL=P.ID)
             LEFT JOIN SUB_UNIDADE AS S ON U.SUBUNIDADE_ID=S.ID
             WHERE U.LOGIN_NOME=? AND U.LOGIN_TIPO=0 AND U.UtilizaPOS<>0
            """, connection) { CommandTimeout = 15 };
        command.Parameters.Add("@login", OdbcType.Text, 255).Value = loginName;
        using OdbcDataReader reader = command.ExecuteReader();
        if (!reader.Read() || !string.Equals(Convert.ToString(reader.Value("LOGIN_SENHA")) ?? "", password, StringComparison.Ordinal))
            return null;
        return new(reader.Integer("ID"), reader.Text("LOGIN_NOME"), reader.Text("NOME"), reader.Integer("NIVEL_ID"),
            reader.Integer("PERFIL"), reader.Text("PerfilNome"), Math.Max(1, reader.Integer("SUBUNIDADE_ID")),
            reader.Integer("CAIXA_TIPO_ID"), reader.Text("SubUnidadeNome")) { CompanyId = configuration.CompanyId };
    }
}
