/*
 * Builds local per-user application-data paths, with each company's files kept in its own numbered
 * subfolder.
 */
namespace Zenvitor.PosMini.WinForms;

internal static class PharmacyPaths
{
    internal static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "POS Farmacia");

    internal static string CompanyFile(int companyId, string name) =>
        Path.Combine(Root, $"empresa-{companyId}", name);
}
