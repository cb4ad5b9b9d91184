/*
 * Declares the login screen's visual roles, glyphs and button kinds, plus the contract through
 * which its controls receive a palette and a role.
 */
using System.Drawing.Drawing2D;

namespace Zenvitor.PosGourmet.WinForms;

internal enum LoginVisualRole
{
    Background,
    BackgroundAlt,
    Surface,
    Secondary,
    Muted,
    Brand,
    Primary,
    Danger,
    Positive
}

internal interface ILoginVisualControl
{
    void ApplyPalette(LoginVisualPalette palette, LoginVisualRole role);
}

internal enum LoginGlyph
{
    Eye,
    Keyboard,
    Theme,
    Exit
}

internal enum LoginButtonKind
{
    Neutral,
    Primary,
    Danger
}
