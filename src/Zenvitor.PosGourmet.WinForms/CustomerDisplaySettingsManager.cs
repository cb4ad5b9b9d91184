/*
 * The customer display's settings, kept per company as CHAVE=VALOR lines in the company's own
 * folder beside the program's other local files, and the screen they point the display at.
 */
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>DeviceName is the screen's (Screen.DeviceName); the welcome text shows while no sale is open.</summary>
public sealed record CustomerDisplaySettings(bool Enabled, string DeviceName, string WelcomeText, bool ShowAdvertisements);

public sealed class CustomerDisplaySettingsManager(int companyId)
{
    private string SettingsFile => Path.Combine(Path.GetDirectoryName(AppDiagnostics.LogFile)!, $"empresa-{companyId}", "visor-cliente.txt");

    public CustomerDisplaySettings Read()
    {
        var values = System.IO.File.Exists(SettingsFile)
            ? System.IO.File.ReadAllLines(SettingsFile).Select(line => line.Split(['='], 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1])
            : [];
        string Text(string key, string fallback) => values.TryGetValue(key, out var value) ? value : fallback;
        return new(Text("activo", "0") == "1", Text("ecra", ""), Text("boas_vindas", "Bem-vindo"), Text("publicidade", "1") == "1");
    }

    internal void Save(CustomerDisplaySettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        System.IO.File.WriteAllLines(SettingsFile,
        [
            "activo=" + (settings.Enabled ? "1" : "0"), "ecra=" + settings.DeviceName,
            "boas_vindas=" + settings.WelcomeText.Replace('\n', ' '), "publicidade=" + (settings.ShowAdvertisements ? "1" : "0")
        ]);
    }

    /// <summary>The chosen screen while it is attached, else the first that is not the main one, else the main one.</summary>
    internal Screen ScreenFor(CustomerDisplaySettings settings) =>
        Screen.AllScreens.FirstOrDefault(screen => screen.DeviceName.Equals(settings.DeviceName, StringComparison.OrdinalIgnoreCase))
        ?? Screen.AllScreens.FirstOrDefault(screen => !screen.Primary) ?? Screen.PrimaryScreen;
}
