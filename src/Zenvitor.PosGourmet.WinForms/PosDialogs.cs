/*
 * The till's modal helpers. PosMessageBox is a themed message box with Portuguese buttons and the
 * MessageBox result. ModalMask dims the owner's window behind a dialog while it is open. The wait
 * overlay covers a window or screen with a message: RunStartup runs its work on a pool thread and
 * keeps the UI responsive until it ends, then returns its value or rethrows its exception; Show
 * only paints the overlay while the caller works on the UI thread, until it is disposed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

public static class PosMessageBox
{
    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
        Show(null, text, caption, buttons, icon);

    /// <summary>YesNo gives SIM and NÃO; every other choice a single OK.</summary>
    public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
    {
        var accent = icon switch
        {
            MessageBoxIcon.Error => Theme.Red,
            MessageBoxIcon.Warning => Theme.Orange,
            MessageBoxIcon.Question => Theme.Brand,
            _ => Theme.NavySoft
        };
        using var form = new Form
        {
            Text = caption,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = owner is null,
            ClientSize = new Size(560, 300),
            BackColor = Theme.Background,
            Font = new Font("Segoe UI", 11F)
        };
        var header = new Label { Dock = DockStyle.Top, Height = 54, Text = caption, TextAlign = ContentAlignment.MiddleCenter, BackColor = accent, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 13F) };
        var message = new Label { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(20), ForeColor = Theme.Text };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 68, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        (string Text, DialogResult Result, Color Color)[] choices = buttons == MessageBoxButtons.YesNo
            ? [("SIM", DialogResult.Yes, Theme.Green), ("NÃO", DialogResult.No, Theme.Muted)]
            : [("OK", DialogResult.OK, accent)];
        foreach (var choice in choices)
        {
            var button = Theme.Button(choice.Text, choice.Color, 44);
            button.Width = 130;
            button.DialogResult = choice.Result;
            bar.Controls.Add(button);
        }
        form.Controls.Add(message);
        form.Controls.Add(bar);
        form.Controls.Add(header);
        form.AcceptButton = (IButtonControl)bar.Controls[0];
        // Escape answers NÃO, or OK for a plain message.
        form.CancelButton = (IButtonControl)bar.Controls[bar.Controls.Count - 1];
        return form.ShowDialog(owner);
    }
}

public static class ModalMask
{
    public static DialogResult ShowDialog(Form dialog, Control? owner)
    {
        var host = owner?.FindForm();
        if (host is null || !host.Visible)
            return dialog.ShowDialog(owner);
        using var mask = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = host.Bounds,
            BackColor = Color.Black,
            Opacity = 0.45,
            ShowInTaskbar = false
        };
        mask.Show(host);
        try { return dialog.ShowDialog(mask); }
        finally { mask.Close(); }
    }
}

public static class PosWaitOverlay
{
    public static T RunStartup<T>(Rectangle bounds, string text, Func<T> work)
    {
        using var overlay = Create(bounds, text);
        overlay.TopMost = true;
        var task = Task.Run(work);
        overlay.Shown += async (_, _) =>
        {
            // The outcome is read below, after the overlay has closed.
            try { await task; } catch { }
            overlay.Close();
        };
        overlay.ShowDialog();
        return task.GetAwaiter().GetResult();
    }

    public static IDisposable Show(Control owner, string text)
    {
        var overlay = Create(owner.RectangleToScreen(owner.ClientRectangle), text);
        overlay.Show(owner.FindForm());
        // One pass of the message loop maps the window, so it paints before the caller blocks.
        Application.DoEvents();
        overlay.Refresh();
        return overlay;
    }

    private static Form Create(Rectangle bounds, string text) => new()
    {
        FormBorderStyle = FormBorderStyle.None,
        StartPosition = FormStartPosition.Manual,
        Bounds = bounds,
        ShowInTaskbar = false,
        BackColor = Theme.Background,
        Controls =
        {
            new Label { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Text, Font = new Font("Segoe UI Semibold", 16F) }
        }
    };
}
