/*
 * Picks one of three fixed sets of layout sizes from a screen size: a compact set for small
 * screens, a middle set and a larger set for big screens. Controls such as the action button take
 * their heights, fonts and column widths from the returned record.
 */
namespace Zenvitor.PosMini.WinForms;

internal sealed record PosDensity(
    bool Compact,
    int HeaderHeight,
    int SearchHeight,
    int ActionWidth,
    int ActionHeight,
    int FooterHeight,
    int Margin,
    int Gap,
    int GridHeaderHeight,
    int GridRowHeight)
{
    internal static PosDensity For(System.Drawing.Size size)
    {
        // Either dimension at or below the limit selects compact, so a 1920 by 768 screen is
        // compact.
        if (size.Width <= 1366 || size.Height <= 768)
        {
            return new PosDensity(
                Compact: true,
                HeaderHeight: 82,
                SearchHeight: 116,
                ActionWidth: 280,
                ActionHeight: 60,
                FooterHeight: 120,
                Margin: 12,
                Gap: 8,
                GridHeaderHeight: 50,
                GridRowHeight: 54);
        }

        // For example, 1600 by 900 gets the middle set, while 1920 by 1080 falls through to the
        // largest.
        if (size.Width < 1800 || size.Height < 1000)
        {
            return new PosDensity(
                Compact: false,
                HeaderHeight: 88,
                SearchHeight: 126,
                ActionWidth: 300,
                ActionHeight: 64,
                FooterHeight: 130,
                Margin: 16,
                Gap: 10,
                GridHeaderHeight: 52,
                GridRowHeight: 58);
        }

        return new PosDensity(
            Compact: false,
            HeaderHeight: 92,
            SearchHeight: 136,
            ActionWidth: 312,
            ActionHeight: 64,
            FooterHeight: 136,
            Margin: 16,
            Gap: 12,
            GridHeaderHeight: 54,
            GridRowHeight: 60);
    }
}
