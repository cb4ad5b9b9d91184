/*
 * Caps a requested dialog size at the working area of the screen under the cursor, minus a margin.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

internal static class ResponsiveLayout
{
    public static Size DialogSize(int preferredWidth, int preferredHeight, int margin = 24)
    {
        var workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The caps never drop below 480 by 420, but a smaller preferred size passes through
        // unchanged; for example, a 1366-wide area leaves 1342, so 1600 becomes 1342.
        var maxWidth = Math.Max(480, workArea.Width - margin);
        var maxHeight = Math.Max(420, workArea.Height - margin);
        return new Size(Math.Min(preferredWidth, maxWidth), Math.Min(preferredHeight, maxHeight));
    }
}
