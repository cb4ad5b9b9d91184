using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenvitor.PosFarmacia.Adv;

/// <summary>
/// Keeps the ADV settings of one company in ROOT/empresa-N/adv.json. The credentials are
/// protected with ProtectedData for the current user, with the company and workstation as
/// entropy: DPAPI on Windows, Mono's per-user key store elsewhere. Credentials protected on
/// another workstation or by another user read as blank, so they are typed again.
/// </summary>
public sealed class AdvConfigurationStore(int companyId, string root)
{
    private readonly string _path = Path.Combine(root, $"empresa-{companyId}", "adv.json");
    private byte[] Entropy => Encoding.UTF8.GetBytes($"Zenvitor.ADV|{companyId}|{System.Environment.MachineName}");

    public AdvConfiguration Read()
    {
        if (!File.Exists(_path)) return new AdvConfiguration();
        var stored = JsonSerializer.Deserialize<AdvConfiguration>(File.ReadAllText(_path)) ?? throw new InvalidDataException("Configuração ADV inválida.");
        return stored with { ClientId = Unprotect(stored.ClientId), ClientSecret = Unprotect(stored.ClientSecret) };
    }

    public void Save(AdvConfiguration configuration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var stored = configuration with { ClientId = Protect(configuration.ClientId), ClientSecret = Protect(configuration.ClientSecret) };
        File.WriteAllText(_path, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
    }

    private string Protect(string value) => value.Length == 0 ? "" :
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));

    private string Unprotect(string value)
    {
        if (value.Length == 0) return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception exception) when (exception is CryptographicException or FormatException) { return ""; }
    }
}
