/*
 * Holds two fixed palettes, light and dark, each built once from HTML colour strings, and picks
 * one for a given theme mode. Any mode other than Dark gets the light palette, so an unexpected
 * enum value still yields a usable palette.
 */
using Zenvitor.PosMini.Core;
using System.Drawing;

namespace Zenvitor.PosMini.WinForms;

/// <summary>Paletas visuais oficiais da família POS Mini.</summary>
public static class PosTheme
{
    public static PosThemeColors For(PosThemeMode mode) =>
        mode == PosThemeMode.Dark ? Dark : Light;

    /// <summary>
    /// ColorTranslator.FromHtml throws on a malformed string, and since both palettes are
    /// initialised on first use of the class, one bad entry breaks every access to it.
    /// </summary>
    private static Color From(string html) => ColorTranslator.FromHtml(html);

    public static PosThemeColors Light { get; } = new(
        From("#F5F5F6"), From("#FAFAFA"), From("#FFFFFF"), From("#F3E3E9"),
        From("#FFFFFF"), From("#FFFFFF"), From("#E1E1E4"), From("#F2F2F4"), From("#FCFCFC"),
        From("#333334"), From("#666667"), From("#8F8F8F"), From("#B71C50"), From("#FBEAF0"),
        From("#B71C50"), From("#249A57"), From("#C6284A"), From("#B56800"));

    public static PosThemeColors Dark { get; } = new(
        From("#11161A"), From("#1A2127"), From("#1A2127"), From("#303940"),
        From("#0D1216"), From("#293137"), From("#39434B"), From("#232A30"), From("#1D252B"),
        From("#F2F4F5"), From("#A8B0B6"), From("#8F8F8F"), From("#B71C50"), From("#572535"),
        From("#B71C50"), From("#51C878"), From("#FF667B"), From("#F0B45B"));
}
