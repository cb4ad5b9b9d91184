/*
 * Lists the roles controls are registered under with the theme manager. Default is the zero value.
 */
using System.Drawing.Drawing2D;

namespace Zenvitor.PosMini.WinForms;

internal enum PosThemeRole
{
    Default,
    Background,
    BackgroundAlt,
    Surface,
    SurfaceHover,
    Header,
    Brand,
    PrimaryAction,
    SecondaryText,
    MutedText,
    Positive,
    Danger,
    Warning,
    Total,
    Transparent
}
