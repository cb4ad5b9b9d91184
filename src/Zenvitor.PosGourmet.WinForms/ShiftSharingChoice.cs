/*
 * Lists the three shift-sharing answers. Cancel is the default value.
 */
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

internal enum ShiftSharingChoice
{
    Cancel,
    Share,
    Separate
}
