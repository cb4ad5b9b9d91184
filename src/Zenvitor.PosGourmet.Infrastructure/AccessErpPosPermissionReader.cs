using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Till functions that are allowed per value, such as the document types a profile may create.</summary>
public enum GourmetPosFunction
{
    DocumentType
}

/// <summary>
/// A profile's granted permission keys (Navegador_Permissoes) and the sales document types it may
/// create. Key forms: "Artigos;view|edit", "Turnos;Abrir|Fechar|Movimentos", a report's key.
/// </summary>
public sealed record ErpPosPermissionMap(int ProfileId, int UserId, int Level, IReadOnlyCollection<string> Keys,
    IReadOnlyCollection<string> DocumentTypes)
{
    public static ErpPosPermissionMap FromKeys(int profileId, int userId, int level, IEnumerable<string> keys,
        params string[] documentTypes) =>
        new(profileId, userId, level, new HashSet<string>(keys.Select(key => key.Trim()), StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(documentTypes.Select(type => type.Trim()), StringComparer.OrdinalIgnoreCase));

    public bool Allows(GourmetPosFunction function, string value) =>
        function == GourmetPosFunction.DocumentType && DocumentTypes.Contains(value.Trim());

    public bool AllowsArticle(string action) => Keys.Contains("Artigos;" + action);
    public bool AllowsNavigation(string key) => Keys.Contains(key);
    public bool CanOpenShift => Keys.Contains("Turnos;Abrir");
    public bool CanCloseShift => Keys.Contains("Turnos;Fechar");
    public bool CanViewShiftMovements => Keys.Contains("Turnos;Movimentos");
}

public sealed class AccessErpPosPermissionReader(ZenvitorErpConfiguration configuration)
{
    /// <summary>The keys granted to the user's profile (Permite not 0); DocTipo;X;Criar grants document type X.</summary>
    public ErpPosPermissionMap Read(ErpUserSession session)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        using OdbcCommand command = new("""
            SELECT Chave FROM Navegador_Permissoes WHERE UTILIZADOR_PERFIL=? AND (Permite<>0 OR Permite Is Null)
            """, connection) { CommandTimeout = 20 };
        command.Parameters.Add("@profile", OdbcType.Int).Value = session.ProfileId;
        using OdbcDataReader reader = command.ExecuteReader();
        List<string> keys = [];
        while (reader.Read()) keys.Add(reader.Text("Chave"));
        string[] documentTypes = keys.Select(key => key.Split(';').Select(part => part.Trim()).ToArray())
            .Where(parts => parts.Length == 3 && parts[0].Equals("DocTipo", StringComparison.OrdinalIgnoreCase)
                && parts[2].Equals("Criar", StringComparison.OrdinalIgnoreCase))
            .Select(parts => parts[1]).ToArray();
        return ErpPosPermissionMap.FromKeys(session.ProfileId, session.Id, session.Level, keys, documentTypes);
    }
}
