/*
 * Formats two kinds of single-page slips, an approved authorization and a cash withdrawal, as
 * lists of text lines and sends them to a printer. Both public methods build their lines and pass
 * them to Print, which reads the printer settings, adds a header and a signature footer, drops
 * blank entries and draws the lines top to bottom.
 */
using System.Drawing;
using System.Drawing.Printing;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.WinForms;

internal sealed class CompactTicketPrinter
{
    private readonly AccessErpPosSettingsManager _settings;

    internal CompactTicketPrinter(ZenvitorErpConfiguration configuration)
    {
        _settings = new AccessErpPosSettingsManager(configuration);
    }

    internal void PrintAuthorization(AuthorizationContext context, AuthorizationResult result)
    {
        // Denied requests, or results without a supervisor, print nothing and return silently.
        if (!result.Granted || result.Supervisor is null)
        {
            return;
        }

        // Absent optional values become empty strings, which Print filters out so no blank rows
        // appear.
        Print("AUTORIZAÇÃO POS MINI",
            $"Data: {DateTime.Now:dd/MM/yyyy HH:mm:ss}",
            $"Operador: {context.Requester.DisplayName}",
            $"Supervisor: {result.Supervisor.DisplayName}",
            $"Operação: {context.Operation}",
            context.ProductId.HasValue ? $"Artigo ID: {context.ProductId}" : string.Empty,
            context.Quantity.HasValue ? $"Quantidade: {context.Quantity:N2}" : string.Empty,
            $"Motivo: {context.Reason}");
    }

    internal void PrintWithdrawal(CashWithdrawalReceipt receipt)
    {
        // The reference is the first eight characters of the Id text, upper-cased; if that text is
        // shorter than eight characters, the slice throws.
        Print("SANGRIA POS MINI",
            $"Referência: {receipt.Id.ToString()[..8].ToUpperInvariant()}",
            $"Data: {receipt.OccurredAt:dd/MM/yyyy HH:mm:ss}",
            $"Turno: {receipt.ShiftId}",
            $"Operador: {receipt.Requester.DisplayName}",
            receipt.Supervisor is null ? string.Empty : $"Supervisor: {receipt.Supervisor.DisplayName}",
            $"Valor: {receipt.Amount:N2} Kz",
            $"Documento: ID {receipt.DocumentTypeId}",
            $"Motivo: {receipt.Reason}");
    }

    private void Print(string title, params string[] lines)
    {
        // Settings are read on every print; with no consultation printer set, the system default
        // printer is used.
        var settings = _settings.Read();
        using var document = new PrintDocument();
        document.DocumentName = title;
        if (!string.IsNullOrWhiteSpace(settings.ConsultationPrinter))
        {
            document.PrinterSettings.PrinterName = settings.ConsultationPrinter;
        }

        // Every slip gets the same header, a 32-dash rule above and below the body, and a
        // signature line.
        var content = new[] { "ZENVITOR", title, new string('-', 32) }
            .Concat(lines.Where(value => !string.IsNullOrWhiteSpace(value)))
            .Concat([new string('-', 32), "Assinatura: __________________"])
            .ToList();
        // All lines are drawn on one page with no wrapping, and HasMorePages set to false ends the
        // job there.
        document.PrintPage += (_, args) =>
        {
            using var font = new Font("Consolas", 8.5f);
            var y = (float)args.MarginBounds.Top;
            var graphics = args.Graphics ?? throw new InvalidOperationException("A impressora não forneceu uma superfície de impressão.");
            foreach (var line in content)
            {
                graphics.DrawString(line, font, Brushes.Black, args.MarginBounds.Left, y);
                // Each row moves down by the font's line height plus 2 units of spacing.
                y += font.GetHeight(graphics) + 2;
            }

            args.HasMorePages = false;
        };
        document.Print();
    }
}
