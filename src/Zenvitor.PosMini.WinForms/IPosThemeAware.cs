/*
 * Declares how a control takes theme colors together with the role it was given.
 */
using System.Drawing.Drawing2D;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosMini.WinForms;

internal interface IPosThemeAware
{
    void ApplyTheme(PosThemeColors colors, PosThemeRole role);
}
