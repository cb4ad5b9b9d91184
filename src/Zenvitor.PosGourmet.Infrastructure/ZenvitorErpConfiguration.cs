using System.Globalization;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>A company the till may open, as the login lists it.</summary>
public sealed record ZenvitorErpCompany(int Id, string Name);

/// <summary>
/// One ERP company's settings, read from the companies file: Zenvitor/empresas.ini under the common
/// application data folder, or the file that ZENVITOR_ERP_SETTINGS names. Keys before the first
/// section: activa (the company opened by default), posto (this till's own company, optional);
/// each [id] section: nome, base_dados (the Access database, relative to the file or absolute),
/// armazem (the sub-unit whose prices and stock the till uses).
/// </summary>
public sealed record ZenvitorErpConfiguration(int CompanyId, string DisplayName, string DatabasePath, int WarehouseId)
{
    public string ErpConnectionString => $"Driver={{Microsoft Access Driver (*.mdb, *.accdb)}};Dbq={DatabasePath}";

    public static string SettingsPath =>
        Environment.GetEnvironmentVariable("ZENVITOR_ERP_SETTINGS") is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvitor", "empresas.ini");

    public static ZenvitorErpConfiguration Load(int companyId)
    {
        var (_, companies) = ReadSettings();
        if (!companies.TryGetValue(companyId, out var values))
            throw new InvalidOperationException($"A empresa {companyId} não está configurada em {SettingsPath}.");
        string database = values.GetValueOrDefault("base_dados", "");
        if (database.Length == 0)
            throw new InvalidOperationException($"A empresa {companyId} não tem base de dados ERP configurada.");
        return new(companyId, values.GetValueOrDefault("nome", $"Empresa {companyId}"),
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SettingsPath))!, database),
            int.TryParse(values.GetValueOrDefault("armazem", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int warehouse) ? warehouse : 1);
    }

    /// <summary>The company marked active, or the first one in the file.</summary>
    public static ZenvitorErpConfiguration LoadActive()
    {
        var (global, companies) = ReadSettings();
        if (Number(global, "activa") is { } active) return Load(active);
        return companies.Count > 0 ? Load(companies.Keys.First())
            : throw new InvalidOperationException($"Não existe nenhuma empresa ERP configurada em {SettingsPath}.");
    }

    public static ZenvitorErpConfiguration LoadConfigured(ZenvitorErpCompany company) => Load(company.Id);

    public static IReadOnlyList<ZenvitorErpCompany> ReadConfiguredCompanies() =>
        ReadSettings().Companies.Select(pair => new ZenvitorErpCompany(pair.Key, pair.Value.GetValueOrDefault("nome", $"Empresa {pair.Key}"))).ToList();

    /// <summary>This till's own company (the posto key), or null when the till follows the active one.</summary>
    public static ZenvitorErpCompany? ReadPosCompanyConfiguration()
    {
        var (global, companies) = ReadSettings();
        return Number(global, "posto") is { } id
            ? new(id, companies.TryGetValue(id, out var values) ? values.GetValueOrDefault("nome", $"Empresa {id}") : $"Empresa {id}")
            : null;
    }

    private static int? Number(Dictionary<string, string> values, string key) =>
        int.TryParse(values.GetValueOrDefault(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;

    /// <summary>A missing file reads as no companies; lines starting with ; or # are comments.</summary>
    private static (Dictionary<string, string> Global, SortedDictionary<int, Dictionary<string, string>> Companies) ReadSettings()
    {
        Dictionary<string, string> global = new(StringComparer.OrdinalIgnoreCase), current = global;
        SortedDictionary<int, Dictionary<string, string>> companies = [];
        string path = SettingsPath;
        foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : [])
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] is ';' or '#') continue;
            if (line[0] == '[' && line.EndsWith("]"))
            {
                if (!int.TryParse(line.Substring(1, line.Length - 2).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                    throw new InvalidOperationException($"Secção inválida em {path}: {line}");
                companies[id] = current = new(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals > 0) current[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
        return (global, companies);
    }
}
