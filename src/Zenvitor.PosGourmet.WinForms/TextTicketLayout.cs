/*
 * Text layout of printed tickets. The operational unit label names what a ticket belongs to
 * ("Mesa" in the restaurant, "Venda" at the pharmacy counter); each program sets it at start-up.
 * Document lays an issued document out for a receipt printer, 42 columns wide: company header,
 * document, lines, totals with the total in words, payments, VAT summary, the hash excerpt and
 * the document's QR code.
 */
using System.Globalization;
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed record TicketPrintLine(TicketPrintLineKind Kind, string Text);

public static class TextTicketLayout
{
    internal const int Width = 42;
    private static readonly string Rule = new('-', Width);

    public static string OperationalUnitLabel { get; private set; } = "Mesa";

    public static void UseOperationalUnitLabel(string label) => OperationalUnitLabel = label;

    internal static List<TicketPrintLine> Document(ErpDocument document, Account account, DiningTable table)
    {
        List<TicketPrintLine> lines = [];
        void Text(string text) => lines.AddRange(Wrap(text).Select(part => new TicketPrintLine(TicketPrintLineKind.Text, part)));
        void Bold(string text) => lines.AddRange(Wrap(text).Select(part => new TicketPrintLine(TicketPrintLineKind.EmphasizedText, part)));
        ErpCompanyHeader company = document.Company;
        Bold(company.Name);
        foreach (string value in new[] { "NIF: " + company.TaxId, company.Address, company.City, company.Phone.Length > 0 ? "Tel.: " + company.Phone : "" })
            if (value.Length > 0) Text(value);
        Text(Rule);
        Bold($"{document.TypeDescription} {document.Number}");
        if (document.Cancelled) Bold("ANULADO");
        Text($"Data: {document.IssuedAt:dd/MM/yyyy HH:mm}");
        Text($"{OperationalUnitLabel} #{account.Number:0000} · {table.Name}");
        Text("Operador: " + document.OperatorName);
        Text("Cliente: " + document.CustomerName);
        Text("NIF: " + document.CustomerTaxId);
        Text(Rule);
        foreach (ErpDocumentLine line in document.Lines)
        {
            Text(line.Description);
            Text(Row($"{line.Quantity:0.###} {line.Unit} x {line.UnitPrice:N2}" + (line.DiscountPercent != 0 ? $" -{line.DiscountPercent:0.##}%" : "")
                + $" IVA {line.VatRate:0.##}%", line.Total.ToString("N2")));
        }
        Text(Rule);
        Text(Row("Total ilíquido", document.NetTotal.ToString("N2")));
        if (document.DiscountTotal != 0) Text(Row("Descontos", document.DiscountTotal.ToString("N2")));
        Text(Row("IVA", document.VatTotal.ToString("N2")));
        lines.Add(new(TicketPrintLineKind.LargeRightText, $"TOTAL {document.Total:N2} Kz"));
        Text(PortugueseAmountInWords.Format(document.Total));
        foreach (ErpDocumentPayment payment in document.Payments) Text(Row(payment.Method, payment.Amount.ToString("N2")));
        if (document.Change != 0) Text(Row("Troco", document.Change.ToString("N2")));
        Text(Rule);
        // Printing drops leading spaces, so columns are padded on the right of what comes before.
        Text(Row("Taxa IVA".PadRight(10) + "Incidência".PadLeft(16), "IVA"));
        foreach (ErpVatSummaryLine vat in document.VatSummary)
            Text(Row($"{vat.Rate:0.##}%".PadRight(10) + vat.Base.ToString("N2").PadLeft(16), vat.Vat.ToString("N2")));
        Text(Rule);
        // The excerpt is the hash's 1st, 11th, 21st and 31st characters.
        string excerpt = new(document.Hash.Where((_, index) => index % 10 == 0 && index < 40).ToArray());
        Text(excerpt + " - Processado por programa informático");
        lines.Add(new(TicketPrintLineKind.QrCode, string.Join("*",
            "A:" + company.TaxId, "B:" + document.CustomerTaxId, "D:" + document.TypeCode, "E:" + (document.Cancelled ? "A" : "N"),
            "F:" + document.IssuedAt.ToString("yyyyMMdd", CultureInfo.InvariantCulture), "G:" + document.Number,
            "N:" + document.VatTotal.ToString("0.00", CultureInfo.InvariantCulture), "O:" + document.Total.ToString("0.00", CultureInfo.InvariantCulture),
            "Q:" + excerpt)));
        return lines;
    }

    /// <summary>The text in lines of at most Width columns, broken between words.</summary>
    private static IEnumerable<string> Wrap(string text)
    {
        string line = "";
        foreach (string word in text.Split(' '))
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > Width)
            {
                yield return line;
                line = "";
            }
            line = line.Length == 0 ? word : line + " " + word;
        }
        yield return line;
    }

    /// <summary>The left text and the right one on one line, the right one ending at the last column.</summary>
    private static string Row(string left, string right) => left + " " + right.PadLeft(Math.Max(0, Width - left.Length - 1));
}
