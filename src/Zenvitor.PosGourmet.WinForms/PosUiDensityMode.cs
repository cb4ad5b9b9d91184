/*
 * Lists the interface density modes. Automatic is the default value.
 */
using System.Drawing.Drawing2D;

namespace Zenvitor.PosGourmet.WinForms;

internal enum PosUiDensityMode
{
    Automatic,
    Compact,
    Balanced,
    Touch,
    Custom
}
