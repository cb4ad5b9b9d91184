/*
 * Lists the dashboard button kinds. Neutral is the default value.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Zenvitor.PosGourmet.WinForms;

internal enum DashboardButtonKind
{
    Neutral,
    Primary,
    Danger,
    Tab
}
