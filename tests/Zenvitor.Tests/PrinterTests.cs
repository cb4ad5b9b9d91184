/*
 * Runs a private raw-printer CUPS server as a shared class fixture and checks that report
 * printing, the cash drawer command and the till's settings window reach or keep that printer.
 * Every job goes through Run: on a fresh thread it points CUPS_SERVER at the server's socket,
 * rereads the printer list and runs the job, then restores the earlier value the same way. Print
 * compares the size of the server's output file before and after a job, so only the new job's
 * bytes come back even though all tests share one file.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using Xunit;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;
using Zenvitor.PosMini.WinForms;
using System.Windows.Forms;

namespace Zenvitor.Tests;

/// <summary>Starts the printer stand-in (stubs/raw-printer): a private CUPS server with one raw queue.</summary>
public sealed class PrinterStandIn : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "zenvitor-printer-" + Guid.NewGuid().ToString("N"));
    private readonly Process _server;

    public PrinterStandIn()
    {
        _server = Process.Start(new ProcessStartInfo(Path.Combine(StandIns.Root, "stubs", "raw-printer", "raw-printer"), $"\"{Folder}\" {StandIns.FreePort()}") { UseShellExecute = false })!;
        // Waits up to about five seconds (50 × 100 ms) for the socket file; if it never appears,
        // the constructor still returns without an error.
        for (int attempt = 0; attempt < 50 && !File.Exists(Path.Combine(Folder, "cups.sock")); attempt++) Thread.Sleep(100);
    }

    /// <summary>
    /// Runs the job against this server on a thread of its own, as CUPS keeps its server per thread
    /// and Mono keeps its default printer until the printer list is read again.
    /// </summary>
    public byte[] Print(Action job)
    {
        // The output file must already exist here, since FileInfo.Length throws
        // FileNotFoundException for a missing file.
        long before = new FileInfo(Path.Combine(Folder, "output")).Length;
        Run(job);
        // Polls for up to ten seconds until the file grows; the extra 200 ms sleep afterwards lets
        // bytes still being written after the first growth be included.
        for (int attempt = 0; attempt < 100 && new FileInfo(Path.Combine(Folder, "output")).Length == before; attempt++) Thread.Sleep(100);
        Thread.Sleep(200);
        // Skips the bytes that were there before the job, so with 120 bytes before and 125 after,
        // only the last 5 are returned.
        return File.ReadAllBytes(Path.Combine(Folder, "output")).Skip((int)before).ToArray();
    }

    /// <summary>Runs the job on a thread of its own that finds this server, as Print does.</summary>
    public void Run(Action job)
    {
        Exception? failure = null;
        void OnOwnThread(string? server, Action work)
        {
            var thread = new Thread(() =>
            {
                Environment.SetEnvironmentVariable("CUPS_SERVER", server);
                // Reading the list after setting the variable makes the printing code on this
                // thread see the server named in CUPS_SERVER.
                _ = PrinterSettings.InstalledPrinters;
                // The exception is kept and rethrown on the caller's thread, because an exception
                // left unhandled on a worker thread would end the test process instead of failing
                // the test.
                try { work(); } catch (Exception exception) { failure = exception; }
            });
            thread.Start();
            thread.Join();
        }
        string? previous = Environment.GetEnvironmentVariable("CUPS_SERVER");
        OnOwnThread(Path.Combine(Folder, "cups.sock"), job);
        // A second thread sets the variable back, removing it if it was unset before, and rereads
        // the printer list so later code does not keep this server as its default.
        OnOwnThread(previous, () => { });
        if (failure is not null) throw failure;
    }

    public void Dispose() => _server.Kill();
}

/// <summary>
/// Tests in this collection run one after another, and xUnit gives them one PrinterStandIn for the
/// whole class, disposed after the last test.
/// </summary>
[Collection(ErpTestDatabase.Collection)]
public class PrinterTests(PrinterStandIn printer) : IClassFixture<PrinterStandIn>
{
    [Fact]
    public void ReportPrintReachesThePrinter()
    {
        string reports = Path.Combine(printer.Folder, "relatorios");
        Directory.CreateDirectory(Path.Combine(reports, "Vendas"));
        File.WriteAllText(Path.Combine(reports, "Vendas", "VendasDiarias.rpt"), "rpt");
        // The report sits in the Vendas subfolder while only the reports root is passed, and the
        // printed output must start with the PostScript header.
        byte[] printed = printer.Print(() => CrystalReportPrinter.Print("VendasDiarias.rpt", reports, "{FACTURAS.DATA} >= Date(2026,1,1)"));
        Assert.StartsWith("%!PS", System.Text.Encoding.ASCII.GetString(printed));
        // A report name with no matching file throws FileNotFoundException rather than printing
        // anything.
        Assert.Throws<FileNotFoundException>(() => CrystalReportPrinter.Print("Inexistente.rpt", reports, ""));
    }

    [Fact]
    public void DrawerCommandGoesAsARawJobToThePrinter()
    {
        // The hex text must arrive as exactly these five bytes, with nothing added before or after
        // them.
        byte[] printed = printer.Print(() => CashDrawerController.Open(new() { Enabled = true, CommandHex = "1B 70 00 19 FA" }));
        Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, printed);
    }

    [Fact]
    public void TheTillsSettingsKeepTheDrawersPrinter()
    {
        // Configurações (the till's own settings window) saved with GUARDAR: the drawer's printer stays the stored one.
        string? data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // XDG_DATA_HOME points at a fresh folder for this test and is restored in finally even if
        // an assertion fails.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(printer.Folder, "dados")).FullName);
        try
        {
            var store = new PharmacySettingsStore();
            var settings = store.Load();
            settings.CashDrawer = new() { PrinterName = "zenvitor" };
            // The form runs inside Run so that the printer list it sees comes from this server.
            printer.Run(() =>
            {
                using var form = new SettingsForm(settings, store);
                form.Show();
                // DoEvents lets the shown form handle its pending messages before the button is
                // clicked.
                Application.DoEvents();
                FormDriver.Click(form, "GUARDAR");
            });
            // Loading again from the store shows the value was written out, not just kept in
            // memory.
            Assert.Equal("zenvitor", store.Load().CashDrawer.PrinterName);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
    }
}
