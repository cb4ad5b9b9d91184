/*
 * Decides whether a POS Mini operator may perform a restricted line operation directly, whether a
 * supervisor may authorize it, and which POS users qualify as supervisors. Each permission check
 * turns the configured document type id into its TIPO text from FACTURAS_TIPO. It then scans the
 * profile's Navegador_Permissoes keys of the form "DocTipo;<tipo>;<action>" for any alias of the
 * operation. Every HasAction call opens its own connection and reads the document type again, so a
 * rule that combines two checks costs two rounds of queries. A call to UseDocumentType changes the
 * id used by every later check.
 */
using System.Data.Odbc;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.Infrastructure;

/// <summary>Legacy-compatible per-profile permissions for POS Mini line operations.</summary>
public sealed class AccessErpMiniLinePermissionReader(ZenvitorErpConfiguration configuration,
    int documentTypeId = -102) : IAuthorizationEligibility
{
    private readonly ZenvitorErpConfiguration _configuration = configuration;
    /// <summary>
    /// Zero falls back to -102, the same as the constructor default, so a zero id never reaches the
    /// FACTURAS_TIPO lookup.
    /// </summary>
    private int _documentTypeId = documentTypeId == 0 ? -102 : documentTypeId;

    public void UseDocumentType(int documentTypeId)
    {
        _documentTypeId = documentTypeId == 0 ? -102 : documentTypeId;
    }

    /// <summary>
    /// SellWithoutStock needs SemStock granted and RestringirSemStock absent. Cash drawer and
    /// withdrawal are never allowed directly, so they always go through a supervisor. Operations
    /// without aliases reach HasAction with an empty list and are denied.
    /// </summary>
    public bool CanPerformDirect(MiniOperator user, RestrictedOperation operation) => operation switch
    {
        // Allowed only when the profile is not restricted to manual entities.
        RestrictedOperation.ManualMemberCategory => !HasAction(user.ProfileId, ["RestringirEntidadeManual"]),
        RestrictedOperation.SellWithoutStock => HasAction(user.ProfileId, ["SemStock"])
            && !HasAction(user.ProfileId, ["RestringirSemStock"]),
        RestrictedOperation.OpenCashDrawer or RestrictedOperation.CashWithdrawal => false,
        _ => HasAction(user.ProfileId, ActionAliases(operation))
    };

    /// <summary>
    /// A supervisor at level 0 or below is refused before any query runs. Any supervisor above
    /// level 0 may authorize cash drawer and withdrawal without a permission lookup. The other
    /// operations use the same rules as CanPerformDirect.
    /// </summary>
    public bool CanAuthorize(MiniOperator supervisor, RestrictedOperation operation)
        => supervisor.Level > 0 && operation switch
            {
                // Direct required: supervisor can authorize when member flag is NOT restricted.
                RestrictedOperation.ManualMemberCategory => !HasAction(supervisor.ProfileId, ["RestringirEntidadeManual"]),
                RestrictedOperation.SellWithoutStock => HasAction(supervisor.ProfileId, ["SemStock"])
                    && !HasAction(supervisor.ProfileId, ["RestringirSemStock"]),
                RestrictedOperation.OpenCashDrawer or RestrictedOperation.CashWithdrawal => true,
                _ => HasAction(supervisor.ProfileId, ActionAliases(operation))
            };

    /// <summary>
    /// Returns POS users above the requester's level, from the requester's sub-unit or
    /// at level 3 and above, that can authorize the operation.
    /// </summary>
    public IReadOnlyList<MiniOperator> ReadEligibleSupervisors(MiniOperator requester,
        RestrictedOperation operation)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(_configuration, true);
        using OdbcCommand command = new("""
            SELECT U.ID,U.LOGIN_NOME,U.NOME,U.NIVEL_ID,U.PERFIL,U.SUBUNIDADE_ID,P.NOME AS PerfilNome
             FROM UTILIZADOR AS U LEFT JOIN UTILIZADOR_PERFIL AS P ON U.PERFIL=P.ID
             WHERE U.LOGIN_TIPO=0 AND U.UtilizaPOS<>0 AND U.NIVEL_ID>? ORDER BY U.NIVEL_ID,U.NOME
            """, connection) { CommandTimeout = 20 };
        // Only strictly higher levels are returned. For example, a level-2 requester sees only
        // users at level 3 or above who are of login type 0 and enabled for POS.
        command.Parameters.Add("@level", OdbcType.Int).Value = requester.Level;
        using OdbcDataReader reader = command.ExecuteReader();
        List<MiniOperator> eligible = [];
        while (reader.Read())
        {
            // A null, zero or negative SUBUNIDADE_ID becomes 1, so such users match a requester in
            // sub-unit 1.
            MiniOperator candidate = new(Integer(reader, "ID"), Text(reader, "LOGIN_NOME"),
                Text(reader, "NOME"), Integer(reader, "NIVEL_ID"), Math.Max(1, Integer(reader, "SUBUNIDADE_ID")),
                Integer(reader, "PERFIL"), Text(reader, "PerfilNome"));
            // Example: a level-1 requester in sub-unit 2. A level-2 user in sub-unit 5 is dropped,
            // while a level-3 user in sub-unit 5 is kept if CanAuthorize passes. Each candidate's
            // CanAuthorize opens further connections while this reader is still open.
            if ((candidate.SubUnitId == requester.SubUnitId || candidate.Level >= 3)
                && CanAuthorize(candidate, operation))
                eligible.Add(candidate);
        }
        return eligible;
    }

    private bool HasAction(int profileId, IReadOnlyList<string> aliases)
    {
        // Returns false without touching the database when the profile is 0 or there are no
        // aliases.
        if (profileId == 0 || aliases.Count == 0) return false;
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(_configuration, true);
        string document = ReadDocumentType(connection);
        // If the id is not found in FACTURAS_TIPO, the type is empty and every action is denied.
        if (string.IsNullOrWhiteSpace(document)) return false;
        using OdbcCommand command = new("""
            SELECT Chave FROM Navegador_Permissoes
             WHERE UTILIZADOR_PERFIL=? AND (Permite<>0 OR Permite Is Null) AND Chave Like ?
            """, connection) { CommandTimeout = 20 };
        command.Parameters.Add("@profile", OdbcType.Int).Value = profileId;
        // The LIKE prefix only narrows the rows. The loop below checks the segments exactly,
        // ignoring case, so a key whose third segment merely starts with an alias does not match.
        command.Parameters.Add("@key", OdbcType.Text, 255).Value = "DocTipo;" + document + ";%";
        using OdbcDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Segments are trimmed before comparing, and any segments after the third are ignored.
            string[] parts = Text(reader, "Chave").Split(';').Select(part => part.Trim()).ToArray();
            if (parts.Length >= 3 && parts[0].Equals("DocTipo", StringComparison.OrdinalIgnoreCase)
                && parts[1].Equals(document, StringComparison.OrdinalIgnoreCase)
                && aliases.Any(alias => parts[2].Equals(alias, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    private string ReadDocumentType(OdbcConnection connection)
    {
        using OdbcCommand command = new("SELECT TOP 1 TIPO FROM FACTURAS_TIPO WHERE ID=?", connection)
        { CommandTimeout = 15 };
        command.Parameters.Add("@id", OdbcType.Int).Value = _documentTypeId;
        // When no row is found the result is an empty string, which HasAction treats as a denial.
        return Convert.ToString(command.ExecuteScalar())?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Operations not listed map to an empty list, which makes HasAction deny them.
    /// </summary>
    internal static IReadOnlyList<string> ActionAliases(RestrictedOperation operation) => operation switch
    {
        RestrictedOperation.ChangeQuantity => ["quantidade"],
        RestrictedOperation.ChangeUnitPrice => ["preco", "PrecoUnitario"],
        RestrictedOperation.Discount => ["desconto"],
        RestrictedOperation.ChangeTaxRate => ["taxa", "iva", "imposto"],
        RestrictedOperation.RemoveProduct => ["RemoverLinhas", "remover"],
        RestrictedOperation.SellWithoutStock => ["SemStock"],
        RestrictedOperation.IdentifyCustomer => ["cliente"],
        RestrictedOperation.ManualMemberCategory => ["RestringirEntidadeManual"],
        RestrictedOperation.CashWithdrawal => ["sangria"],
        RestrictedOperation.OpenCashDrawer => ["AbrirGaveta"],
        _ => []
    };

    private static object? Value(OdbcDataReader reader, string name) => reader[name] is DBNull ? null : reader[name];
    /// <summary>
    /// Trims the text, so trailing padding in names or keys does not affect comparisons.
    /// </summary>
    private static string Text(OdbcDataReader reader, string name) => Convert.ToString(Value(reader, name))?.Trim() ?? string.Empty;
    /// <summary>
    /// A null column reads as 0. For PERFIL that makes HasAction deny every action.
    /// </summary>
    private static int Integer(OdbcDataReader reader, string name) => Convert.ToInt32(Value(reader, name) ?? 0);
}
