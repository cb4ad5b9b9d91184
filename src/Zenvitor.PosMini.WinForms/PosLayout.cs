/*
 * Fixed pixel sizes shared by the sales screens: header, search, action and footer dimensions,
 * outer margin, gap and grid heights.
 */
namespace Zenvitor.PosMini.WinForms;

internal static class PosLayout
{
    internal const int HeaderHeight = 92;
    internal const int SearchHeight = 136;
    internal const int ActionWidth = 312;
    internal const int ActionHeight = 68;
    internal const int FooterHeight = 136;
    internal const int Margin = 16;
    internal const int Gap = 12;
    internal const int GridHeaderHeight = 54;
    internal const int GridRowHeight = 60;
}
