/*
 * Lists the kinds of line a ticket can print, including logo and QR code.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using QRCoder;

namespace Zenvitor.PosGourmet.WinForms;

internal enum TicketPrintLineKind
{
    Text,
    EmphasizedText,
    LargeRightText,
    Logo,
    QrCode
}
