/*
 * Drives the steps around closing a sale against the test ERP database: the payment dialog
 * refusing and then accepting a payment, printing an issued FR document to a PDF queue set up by a
 * shell script, and queueing a WhatsApp message to a local gateway. Output produced in the
 * background, a PDF file or the gateway's message log, is awaited with Wait, which polls a reader
 * until it returns non-empty text.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.Tests;

/// <summary>Closing a sale as MainForm.CloseSale does: payment, printing of the issued document, WhatsApp.</summary>
[Collection(ErpTestDatabase.Collection)]
public class SaleClosingTests
{
    /// <summary>
    /// Each call creates a new folder under the temp path named with a GUID, so tests do not share
    /// files.
    /// </summary>
    private static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvitor-" + Guid.NewGuid().ToString("N"))).FullName;

    private static string Wait(Func<string?> read)
    {
        // The sleep sits in the increment, so the first read is immediate; up to 300 reads spaced
        // 100 ms apart give about 30 seconds before the TimeoutException.
        for (var attempt = 0; attempt < 300; attempt++, Thread.Sleep(100))
            if (read() is { Length: > 0 } value) return value;
        throw new TimeoutException();
    }

    [Fact]
    public void PaymentReturnsASettledRequestWithChangeAndRefusesAnUnsettledOne()
    {
        var configuration = ErpTestDatabase.Create();
        var (sale, user) = FiscalDocumentTests.Till(configuration, "ana", "1234");
        // Two units of product 1 and one of product 4 make up the 2840 total asserted below.
        sale.AddProduct(1, 2m);
        sale.AddProduct(4);
        var settings = new AccessErpPosSettingsManager(configuration);
        var palette = new PaymentVisualPalette(Color.White, Color.WhiteSmoke, Color.White, Color.Gainsboro, Color.Silver, Color.Gainsboro, Color.WhiteSmoke,
            Color.Black, Color.DimGray, Color.Gray, Color.Crimson, Color.White, Color.LightPink, Color.SeaGreen, Color.Firebrick);
        using var dialog = new PaymentDialog(sale.CurrentAccount!, FiscalDocumentTests.Counter, sale.SalesDocumentTypes, sale.PaymentMethods,
            new AccessErpCustomerManager(configuration), new AccessErpHotelReader(configuration), settings.Read().PaymentTerminal, settings, false,
            new ZenvitorWhatsAppService(configuration), user, new AccessErpPosPermissionReader(configuration).Read(user), "Venda", palette);
        var refusal = "";
        // The refusal window blocks PerformClick, so this timer, ticking inside that window's
        // message loop on the UI thread, reads every label of the window titled Pagamento and
        // closes it; the test needs that window to be modal, since the timer stops as soon as the
        // click returns.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != dialog && form.Text == "Pagamento") is not { } message) return;
            refusal = string.Join(" ", SharedUiTests.All(message).OfType<Label>().Select(label => label.Text));
            message.Close();
        };
        dialog.Shown += (_, _) =>
        {
            var cash = SharedUiTests.Find<NumericUpDown>(dialog, sale.PaymentMethods[0].DisplayName);
            cash.Value = 2000m;
            timer.Start();
            SharedUiTests.Find<Button>(dialog, "CONFIRMAR").PerformClick();
            timer.Stop();
            // 2000 is below the 2840 total, so no request is built and the dialog stays open for
            // the second try.
            Assert.Null(dialog.Request);
            cash.Value = 5000m;
            SharedUiTests.Find<Button>(dialog, "CONFIRMAR").PerformClick();
        };

        // ShowDialog returns only after the second confirmation closes the dialog with OK.
        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
        Assert.Contains("inferior ao total", refusal);
        var request = dialog.Request!;
        // Change is received minus total, 5000 − 2840 = 2160, paid through the single first
        // payment method.
        Assert.Equal((2840m, 5000m, 2160m, "Consumidor final"), (request.Settlement.DocumentTotal, request.Settlement.Received, request.Settlement.Change, request.CustomerName));
        Assert.Equal(sale.PaymentMethods[0], request.Settlement.Payments.Single().Method);
        sale.ValidateClose(request);
    }

    [Fact]
    public void AnIssuedDocumentPrintsToThePdfQueueWithItsNumberAndTotal()
    {
        var configuration = ErpTestDatabase.Create();
        var (sale, user) = FiscalDocumentTests.Till(configuration, "ana", "1234");
        sale.AddProduct(1);
        var account = sale.CurrentAccount!;
        var issued = FiscalDocumentTests.Close(new AccessErpFiscalDocumentWriter(configuration), sale, user, FiscalDocumentTests.Request(sale, "FR", 850m, 1000m));
        var document = new AccessErpReportReader(configuration).ReadDocument(issued.DocumentId);
        var settings = new AccessErpPosSettingsManager(configuration);
        // With no queue configured for FR, nothing is printed and the call returns null.
        Assert.Null(SalesDocumentPrinter.PrintIfConfigured(account, FiscalDocumentTests.Counter, settings.Read(), document));

        string queue = "ZenvitorTeste", folder = TempFolder();
        // The setup script must exit with 0, and the folder it is given is where the test then
        // looks for the printed PDF.
        using (var setup = Process.Start("bash", $"\"{Path.Combine(StandIns.Root, "stubs", "printer", "setup")}\" {queue} \"{folder}\"")!)
        {
            setup.WaitForExit();
            Assert.Equal(0, setup.ExitCode);
        }
        var read = settings.Read();
        // Only the FR document type gets the new printer name; every other type is saved unchanged
        // through the record copies.
        settings.Save(read with { Documents = read.Documents.Select(type => type.Type == "FR" ? type with { PrinterName = queue } : type).ToList() });

        // Once FR has a queue, the call returns that queue's name.
        Assert.Equal(queue, SalesDocumentPrinter.PrintIfConfigured(account, FiscalDocumentTests.Counter, settings.Read(), document));
        var text = Wait(() =>
        {
            if (Directory.GetFiles(folder, "*.pdf").FirstOrDefault() is not { } pdf) return null;
            using var process = Process.Start(new ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { UseShellExecute = false, RedirectStandardOutput = true })!;
            var pages = process.StandardOutput.ReadToEnd();
            return pages.Trim().Length > 0 ? pages : null; // a PDF still being written reads as empty
        });
        Assert.Contains(issued.DocumentNumber, text);
        // The expected total is formatted with the current culture's N2, so it matches only when
        // the printed document uses the same separators, for example "TOTAL 850.00 Kz" under an
        // English culture.
        Assert.Contains($"TOTAL {850m:N2} Kz", text);
    }

    [Fact]
    public void AWhatsAppMessageReachesTheGatewayAndABadNumberIsRefused()
    {
        var configuration = ErpTestDatabase.Create();
        var messages = Path.Combine(TempFolder(), "mensagens.jsonl");
        using var gateway = StandIns.Start("whatsapp", "WhatsAppGateway", StandIns.FreePort(), "chave-teste", messages);
        var settings = new AccessErpPosSettingsManager(configuration);
        settings.Save(settings.Read() with { WhatsApp = new(true, gateway.Url + "mensagens", "chave-teste") });
        var service = new ZenvitorWhatsAppService(configuration);

        // A number that is not a valid mobile is refused, with an error message that repeats the
        // number as typed.
        Assert.False(WhatsAppBackgroundSender.TryQueue(service, "12 345", "Documento FR A2026/1", "teste", out var error));
        Assert.Equal("O número 12 345 não é um telemóvel válido para WhatsApp.", error);
        Assert.True(WhatsAppBackgroundSender.TryQueue(service, "923 456 789", "Documento FR A2026/1", "teste", out error));
        // Sending happens in the background, so the gateway's log is polled; the recipient arrives
        // as 244 followed by the nine typed digits without spaces.
        Assert.Contains("\"to\":\"244923456789\",\"text\":\"Documento FR A2026/1\"", Wait(() => File.Exists(messages) ? File.ReadAllText(messages) : null));
    }
}
