/*
 * Exercises the serial barcode scanner, the line display and the cash drawer against helper
 * programs found under StandIns.Root. Device starts a helper that exposes a pseudo-terminal at a
 * port path, and Received polls the file into which a sink helper writes what it received. Each
 * test kills its helper process in a finally block.
 */
using System.Diagnostics;
using System.Text;
using Xunit;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;

namespace Zenvitor.Tests;

/// <summary>The till's serial devices against their socat pseudo-terminal stand-ins.</summary>
[Collection(ErpTestDatabase.Collection)]
public class DeviceTests
{
    /// <summary>Runs stubs/NAME/NAME with the port (a new pseudo-terminal link) and waits for the link.</summary>
    private static (Process Device, string Port, string Folder) Device(string name, params string[] arguments)
    {
        // A unique folder per device keeps the port link and output files of different runs apart.
        string folder = Path.Combine(Path.GetTempPath(), "zenvitor-device-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string port = Path.Combine(folder, "tty");
        // The port path goes first, followed by each extra name as a path inside the folder, all
        // quoted. Standard input is redirected so a test can feed the helper text.
        var device = Process.Start(new ProcessStartInfo(Path.Combine(StandIns.Root, "stubs", name, name),
            string.Join(" ", new[] { port }.Concat(arguments.Select(value => Path.Combine(folder, value))).Select(value => $"\"{value}\"")))
            { UseShellExecute = false, RedirectStandardInput = true })!;
        // Waits at most 50 × 100 ms = 5 s for the port link and returns either way, leaving a
        // missing port to fail inside the test.
        for (int attempt = 0; attempt < 50 && !File.Exists(port); attempt++) Thread.Sleep(100);
        return (device, port, folder);
    }

    private static byte[] Received(string file)
    {
        // Waits up to 30 × 100 ms for the file to gain content, then 300 ms more so that a write
        // still in progress has landed.
        for (int attempt = 0; attempt < 30 && !(File.Exists(file) && new FileInfo(file).Length > 0); attempt++) Thread.Sleep(100);
        Thread.Sleep(300);
        return File.ReadAllBytes(file);
    }

    [Fact]
    public void ScannedCodeReachesTheHandler()
    {
        var (device, port, _) = Device("scanner");
        using var scanner = new SerialBarcodeScanner(new(true, port, 9600));
        try
        {
            var received = new TaskCompletionSource<string>();
            scanner.CodeReceived += (_, code) => received.TrySetResult(code);
            scanner.Start();
            // The code, followed by a newline, goes to the helper's input and out over the port.
            device.StandardInput.WriteLine("5601234567890");
            device.StandardInput.Flush();
            Assert.True(received.Task.Wait(5000), "no code");
            Assert.Equal("5601234567890", received.Task.Result);
        }
        finally { device.Kill(); }
    }

    [Fact]
    public void LineDisplayShowsTheLastLineAndTheTotal()
    {
        var (device, port, folder) = Device("serial-sink", "visor");
        try
        {
            var manager = new AccessErpPosSettingsManager(ErpTestDatabase.Create());
            // Only the line display settings change in the saved record.
            manager.Save(manager.Read() with { LineDisplay = new(true, port, 9600) });
            var account = new Account
            {
                Lines = [new() { Description = "Paracetamol 500 mg", Quantity = 2, UnitGrossPrice = 150 },
                    new() { Description = "Ibuprofeno 400 mg comprimidos", Quantity = 1, UnitGrossPrice = 725.5m }]
            };
            // The controller is disposed before the output is read.
            using (var display = new LineDisplayController(manager, "POS FARMÁCIA")) display.Show(account);
            // Form feeds separate successive screens, so the last piece is what the display shows
            // after the update.
            string screen = Encoding.ASCII.GetString(Received(Path.Combine(folder, "visor"))).Split('\f').Last();
            // N2 may group thousands with a no-break space; the expected text uses a plain space
            // in its place.
            static string Amount(decimal value) => value.ToString("N2").Replace('\u00a0', ' ');
            // Two rows of 20 characters each.
            Assert.Equal(40, screen.Length);
            // The last line added is shown: its description is cut to 14 characters so that, with
            // 725.50, the row fills exactly 20.
            Assert.Equal("Ibuprofeno 40 " + Amount(725.5m), screen.Substring(0, 20));
            // The total is 2 × 150 + 725.5 = 1025.5, right-aligned in the 15 characters after
            // TOTAL.
            Assert.Equal("TOTAL" + Amount(1025.5m).PadLeft(15), screen.Substring(20));
        }
        finally { device.Kill(); }
    }

    [Fact]
    public void DrawerCommandArrivesOnItsPort()
    {
        var (device, port, folder) = Device("serial-sink", "gaveta");
        try
        {
            // The hex command string must arrive on the port byte for byte.
            CashDrawerController.Open(new() { Enabled = true, Mode = CashDrawerConnectionMode.Serial, PortName = port, CommandHex = "1B 70 00 19 FA" });
            Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, Received(Path.Combine(folder, "gaveta")));
        }
        finally { device.Kill(); }
    }
}
