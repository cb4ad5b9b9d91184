// Stand-in for the Crystal Reports engine, which renders the ERP's .rpt report files and cannot be
// had here. It does what the till asks of it without rendering: finds the report file under the
// reports folder and prints, on the default printer, a page naming the report and its filter.
using System.Drawing;
using System.Drawing.Printing;

namespace Zenvitor.PosMini.Infrastructure;

public static class CrystalReportPrinter
{
    public static void Print(string reportFile, string reportsDirectory, string filter)
    {
        string? path = Path.Combine(reportsDirectory, reportFile);
        if (!File.Exists(path))
            path = Directory.Exists(reportsDirectory)
                ? Directory.EnumerateFiles(reportsDirectory, Path.GetFileName(reportFile), SearchOption.AllDirectories).FirstOrDefault()
                : null;
        if (path is null) throw new FileNotFoundException($"O relatório {reportFile} não existe na pasta de relatórios {reportsDirectory}.", reportFile);
        using PrintDocument document = new() { DocumentName = Path.GetFileName(path) };
        document.PrintPage += (_, page) =>
        {
            using Font font = new(FontFamily.GenericSansSerif, 11f);
            page.Graphics.DrawString($"Relatório: {Path.GetFileName(path)}\n{path}\n\nFiltro: {filter}", font, Brushes.Black, page.MarginBounds);
        };
        document.Print();
    }
}
