/*
 * Prints an issued sales document on the printer that the ERP POS settings name for its type
 * (Documento.<id>.Impressora), laid out by TextTicketLayout and drawn line by line over as many
 * pages as it takes. A type with no printer prints nothing.
 */
using System.Drawing;
using System.Drawing.Printing;
using QRCoder;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public static class SalesDocumentPrinter
{
    /// <summary>The printer the document went to, or null when none is configured for its type.</summary>
    public static string? PrintIfConfigured(Account account, DiningTable table, ErpPosSettings settings, ErpDocument document)
    {
        string? printer = settings.Documents.FirstOrDefault(value => value.Type == document.TypeCode)?.PrinterName;
        if (string.IsNullOrWhiteSpace(printer)) return null;
        Print(printer!, document.Number, TextTicketLayout.Document(document, account, table));
        return printer;
    }

    private static void Print(string printer, string title, IReadOnlyList<TicketPrintLine> lines)
    {
        // Reading the installed printers also refreshes Mono's list, which it otherwise keeps from
        // its first use.
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printer))
            throw new InvalidOperationException($"A impressora {printer} não está instalada neste posto.");
        using PrintDocument document = new() { DocumentName = title };
        document.PrinterSettings.PrinterName = printer;
        using Font font = new(FontFamily.GenericMonospace, 8.5f);
        using Font bold = new(font, FontStyle.Bold);
        using Font large = new(FontFamily.GenericMonospace, 12f, FontStyle.Bold);
        using StringFormat right = new() { Alignment = StringAlignment.Far };
        const float QrSize = 110;
        int next = 0;
        document.PrintPage += (_, args) =>
        {
            Graphics graphics = args.Graphics ?? throw new InvalidOperationException("A impressora não forneceu uma superfície de impressão.");
            Rectangle area = args.MarginBounds;
            float y = area.Top;
            for (; next < lines.Count; next++)
            {
                TicketPrintLine line = lines[next];
                Font lineFont = line.Kind switch { TicketPrintLineKind.EmphasizedText => bold, TicketPrintLineKind.LargeRightText => large, _ => font };
                float height = line.Kind == TicketPrintLineKind.QrCode ? QrSize : graphics.MeasureString(line.Text, lineFont, area.Width).Height;
                if (y + height > area.Bottom && y > area.Top) break;
                if (line.Kind == TicketPrintLineKind.QrCode)
                {
                    using QRCodeGenerator generator = new();
                    using QRCodeData data = generator.CreateQrCode(line.Text, QRCodeGenerator.ECCLevel.M);
                    using QRCode code = new(data);
                    using Bitmap image = code.GetGraphic(4);
                    graphics.DrawImage(image, area.Left + (area.Width - QrSize) / 2, y, QrSize, QrSize);
                }
                else
                    graphics.DrawString(line.Text, lineFont, Brushes.Black, new RectangleF(area.Left, y, area.Width, height),
                        line.Kind == TicketPrintLineKind.LargeRightText ? right : StringFormat.GenericDefault);
                y += height + 2;
            }
            args.HasMorePages = next < lines.Count;
        };
        document.Print();
    }
}
