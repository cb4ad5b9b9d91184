/*
 * The Zenvitor palettes handed to screens that paint from a palette instead of reading Theme. The
 * login palette is also where Theme takes its colours from, so both always agree; the payment
 * palette is built by the host program from its own theme colours.
 */
using System.Drawing;

namespace Zenvitor.PosGourmet.WinForms;

public sealed record LoginVisualPalette(
    Color Background,
    Color BackgroundAlt,
    Color Surface,
    Color Input,
    Color Raised,
    Color TextPrimary,
    Color TextSecondary,
    Color TextMuted,
    Color Brand,
    Color Positive,
    Color Danger,
    Color Warning)
{
    private static readonly LoginVisualPalette Light = new(
        From("#F5F5F6"), From("#FAFAFA"), From("#FFFFFF"), From("#FFFFFF"), From("#F3E3E9"), From("#333334"),
        From("#666667"), From("#8F8F8F"), From("#B71C50"), From("#249A57"), From("#C6284A"), From("#B56800"));

    private static readonly LoginVisualPalette Dark = new(
        From("#11161A"), From("#1A2127"), From("#1A2127"), From("#0D1216"), From("#303940"), From("#F2F4F5"),
        From("#A8B0B6"), From("#8F8F8F"), From("#B71C50"), From("#51C878"), From("#FF667B"), From("#F0B45B"));

    public static LoginVisualPalette Zenvitor(bool isDark) => isDark ? Dark : Light;

    private static Color From(string html) => ColorTranslator.FromHtml(html);
}

public sealed record PaymentVisualPalette(
    Color Background,
    Color BackgroundAlt,
    Color Surface,
    Color SurfaceHover,
    Color Border,
    Color GridHeader,
    Color GridAlternate,
    Color TextPrimary,
    Color TextSecondary,
    Color TextMuted,
    Color Brand,
    Color BrandText,
    Color SelectedRow,
    Color Positive,
    Color Danger);
