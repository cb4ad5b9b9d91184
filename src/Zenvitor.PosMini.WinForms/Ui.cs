/*
 * Gives the sales screens shared colors and control factories, plus modal message boxes. Each
 * color property reads Theme on every access, so controls built later pick up the current theme.
 * MiniMessage builds a fixed dialog with a coloured title bar, the message and one or two buttons,
 * and reports whether OK was chosen.
 */
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosMini.WinForms;

internal static class Ui
{
    internal static Color Navy => Theme.BackgroundAlt;
    internal static Color NavySoft => Theme.NavySoft;
    internal static Color Orange => Theme.Brand;
    internal static Color Green => Theme.Green;
    internal static Color Red => Theme.Red;
    internal static Color Background => Theme.Background;
    internal static Color Text => Theme.Text;
    internal static Color Muted => Theme.Muted;

    /// <summary>
    /// Flat button with white text. UseVisualStyleBackColor is off so that the given BackColor
    /// actually shows.
    /// </summary>
    internal static Button Button(string text, Color color, int height = 52) => new()
    {
        Text = text,
        Height = height,
        BackColor = color,
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
        Font = new Font("Segoe UI Semibold", 10F),
        Cursor = Cursors.Hand,
        Margin = new Padding(4),
        UseVisualStyleBackColor = false
    };

    internal static Label Label(string text, float size = 10, FontStyle style = FontStyle.Regular, Color? color = null)
        => new() { Text = text, AutoSize = true, Font = new Font("Segoe UI", size, style), ForeColor = color ?? Text };
}

internal static class MiniMessage
{
    internal static void Error(IWin32Window? owner, string text) => Show(owner, "ATENÇÃO", text, Ui.Red, false);
    internal static void Info(IWin32Window? owner, string text) => Show(owner, "ZENVITOR POS MINI", text, Ui.Navy, false);
    internal static bool Confirm(IWin32Window? owner, string text) => Show(owner, "CONFIRMAR", text, Ui.Orange, true);

    /// <summary>
    /// Returns true only for DialogResult.OK, from the OK or SIM button or from Enter. Closing with
    /// the title bar button gives Cancel and returns false. Error and Info ignore the result.
    /// </summary>
    private static bool Show(IWin32Window? owner, string title, string text, Color color, bool confirm)
    {
        // The using disposes the form and its controls once ShowDialog returns.
        using var form = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            Width = 520,
            Height = 260,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 11F)
        };
        var header = new Label { Dock = DockStyle.Top, Height = 58, Text = title, TextAlign = ContentAlignment.MiddleCenter, BackColor = color, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 14F) };
        var label = new Label { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(24), ForeColor = Ui.Text };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12), BackColor = Ui.Background };
        // A confirmation gets a green SIM button. Otherwise the single button takes the title
        // bar's color.
        var ok = Ui.Button(confirm ? "SIM" : "OK", confirm ? Ui.Green : color, 44);
        ok.Width = 120;
        ok.DialogResult = DialogResult.OK;
        // The panel flows right to left, so this first button sits at the far right and NÃO
        // appears to its left.
        buttons.Controls.Add(ok);
        if (confirm)
        {
            var no = Ui.Button("NÃO", Ui.Muted, 44);
            no.Width = 120;
            no.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(no);
        }
        // Controls added last dock first, so the header and the buttons claim the top and bottom
        // edges and the Fill label takes the space between them.
        form.Controls.Add(label);
        form.Controls.Add(buttons);
        form.Controls.Add(header);
        // No CancelButton is set, so Escape does not close the box.
        form.AcceptButton = ok;
        return form.ShowDialog(owner) == DialogResult.OK;
    }
}
