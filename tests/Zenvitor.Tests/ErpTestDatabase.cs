using System.Diagnostics;
using Xunit;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.Tests;

/// <summary>
/// Makes a fresh stand-in ERP database (stubs/erp) in a temp folder and a companies file pointing at
/// it (ZENVITOR_ERP_SETTINGS), with the stand-in Access driver registered (ODBCSYSINI, which
/// unixODBC reads once per process). Test classes that use it join the ERP collection, which runs
/// alone because both settings are process-wide.
/// </summary>
internal static class ErpTestDatabase
{
    public const string Collection = "ERP";
    private static readonly Lazy<string> Template = new(MakeTemplate);

    /// <summary>Company 1, "Farmácia Central", warehouse 1; extra lines are added to the companies file.</summary>
    public static ZenvitorErpConfiguration Create(string extraSettings = "")
    {
        string folder = Path.Combine(Path.GetTempPath(), "zenvitor-erp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.Copy(Template.Value, Path.Combine(folder, "erp.mdb"));
        string settings = Path.Combine(folder, "empresas.ini");
        File.WriteAllText(settings, "activa=1\n[1]\nnome=Farmácia Central\nbase_dados=erp.mdb\narmazem=1\n" + extraSettings);
        Environment.SetEnvironmentVariable("ZENVITOR_ERP_SETTINGS", settings);
        return ZenvitorErpConfiguration.Load(1);
    }

    private static string MakeTemplate()
    {
        string drivers = Path.Combine(StandIns.Root, "stubs", "access-odbc", "bin");
        if (!File.Exists(Path.Combine(drivers, "odbcinst.ini")))
            throw new InvalidOperationException("The stand-in ODBC driver is not built: run stubs/access-odbc/build (README's test command does).");
        Environment.SetEnvironmentVariable("ODBCSYSINI", drivers);
        string file = Path.Combine(Path.GetTempPath(), $"zenvitor-erp-{Guid.NewGuid():N}.mdb");
        using Process make = Process.Start(new ProcessStartInfo("bash",
            $"\"{Path.Combine(StandIns.Root, "stubs", "erp", "make-db")}\" \"{file}\"") { UseShellExecute = false })!;
        make.WaitForExit();
        return make.ExitCode == 0 ? file : throw new InvalidOperationException("stubs/erp/make-db failed.");
    }
}

[CollectionDefinition(ErpTestDatabase.Collection, DisableParallelization = true)]
public sealed class ErpCollection;
