/*
 * Start-up plumbing shared by the till programs: the per-product local folder, the diagnostics
 * log that failures caught on screen are appended to, and the Windows Forms start-up settings that
 * newer frameworks generate as ApplicationConfiguration.
 */
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

public static class AppDiagnostics
{
    private static readonly object Gate = new();
    private static string _profile = "Zenvitor";

    internal static string LogFile => Path.Combine(ProductFolder(_profile), "diagnostico.log");

    public static void UseProductProfile(string product) => _profile = product;

    public static void Log(Exception exception, string context)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        // Log is called from catch blocks; a failed write must not replace the error being handled.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Accents are dropped so "POS Farmácia" shares the program's own "Zenvitor/POS Farmacia"
    /// folder.
    /// </summary>
    internal static string ProductFolder(string product) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zenvitor",
        new string(product.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()));
}

public static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
