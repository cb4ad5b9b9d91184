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
        const float QrSize = 80;
        int next = 0;
        document.PrintPage += (_, args) =>
        {
            Graphics graphics = args.Graphics ?? throw new InvalidOperationException("A impressora não forneceu uma superfície de impressão.");
            // The page is laid out in points, which Mono also draws text in whatever the page unit;
            // margins come in hundredths of an inch. Lines are drawn at a point, never in a
            // rectangle, which Mono's printing clips wrongly.
            graphics.PageUnit = GraphicsUnit.Point;
            RectangleF area = new(args.MarginBounds.X * 0.72f, args.MarginBounds.Y * 0.72f, args.MarginBounds.Width * 0.72f, args.MarginBounds.Height * 0.72f);
            float width = graphics.MeasureString(new string('0', TextTicketLayout.Width), font).Width;
            float y = area.Top;
            for (; next < lines.Count; next++)
            {
                TicketPrintLine line = lines[next];
                Font lineFont = line.Kind switch { TicketPrintLineKind.EmphasizedText => bold, TicketPrintLineKind.LargeRightText => large, _ => font };
                float height = line.Kind == TicketPrintLineKind.QrCode ? QrSize + 4 : lineFont.GetHeight(graphics);
                if (y + height > area.Bottom && y > area.Top) break;
                if (line.Kind == TicketPrintLineKind.QrCode)
                {
                    using QRCodeGenerator generator = new();
                    using QRCodeData data = generator.CreateQrCode(line.Text, QRCodeGenerator.ECCLevel.M);
                    using QRCode code = new(data);
                    using Bitmap image = code.GetGraphic(4);
                    graphics.DrawImage(image, area.Left + (width - QrSize) / 2, y + 4, QrSize, QrSize);
                }
                else
                    graphics.DrawString(line.Text, lineFont, Brushes.Black, line.Kind == TicketPrintLineKind.LargeRightText
                        ? area.Left + width - graphics.MeasureString(line.Text, lineFont).Width : area.Left, y);
                y += height;
            }
            args.HasMorePages = next < lines.Count;
        };
        document.Print();
    }
}
