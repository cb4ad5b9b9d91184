/*
 * What the back-office screens (dashboard, shifts, POS options, price lists, partners) share: a
 * header band, buttons coloured by their kind, labelled field rows, read-only grids and the
 * message box every failed action ends in.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

internal static class BackOfficeUi
{
    public static void Prepare(Form form, string title, int width, int height)
    {
        form.Text = title;
        form.StartPosition = FormStartPosition.CenterParent;
        form.ClientSize = ResponsiveLayout.DialogSize(width, height);
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.BackColor = Theme.Background;
        form.ForeColor = Theme.Text;
        form.Font = new Font("Segoe UI", 10F);
        var header = new Label { Dock = DockStyle.Top, Height = 50, Text = title, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0), BackColor = Theme.Brand, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 14F) };
        form.Controls.Add(header);
        // The last in the z-order docks first, so the band stays on top of what the screen adds.
        form.ControlAdded += (_, _) => header.SendToBack();
    }

    public static Button Button(string text, DashboardButtonKind kind, Action click, int width = 150)
    {
        var button = Theme.Button(text, kind switch
        {
            DashboardButtonKind.Primary => Theme.Green,
            DashboardButtonKind.Danger => Theme.Red,
            DashboardButtonKind.Tab => Theme.Blue,
            _ => Theme.NavySoft
        }, 44);
        button.Width = width;
        button.Click += (_, _) => Run(button, click);
        return button;
    }

    /// <summary>Runs an action of the screen; what fails is logged and shown, and the screen stays open.</summary>
    public static void Run(Control owner, Action action)
    {
        try { action(); }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Back-office: " + owner.FindForm()?.Text);
            PosMessageBox.Show(owner.FindForm(), exception.Message, owner.FindForm()?.Text ?? "Zenvitor POS", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Asks for a line of text; null when cancelled or left blank.</summary>
    public static string? Ask(Control owner, string title, string label, string initial = "")
    {
        using var form = new Form { FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false };
        Prepare(form, title, 560, 230);
        var input = new TextBox { Text = initial, Dock = DockStyle.Top, Font = new Font("Segoe UI", 13F) };
        var ok = Button("OK", DashboardButtonKind.Primary, () => form.DialogResult = DialogResult.OK, 120);
        var cancel = Button("CANCELAR", DashboardButtonKind.Neutral, () => form.DialogResult = DialogResult.Cancel, 120);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
        body.Controls.Add(input);
        body.Controls.Add(new Label { Text = label, Dock = DockStyle.Top, Height = 30 });
        form.Controls.Add(body);
        form.Controls.Add(Bar(DockStyle.Bottom, ok, cancel));
        body.BringToFront();
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return ModalMask.ShowDialog(form, owner) == DialogResult.OK && input.Text.Trim().Length > 0 ? input.Text.Trim() : null;
    }

    /// <summary>Only as tall as its rows: a filled table stretches its last row.</summary>
    public static TableLayoutPanel Fields() => new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12), ColumnStyles = { new ColumnStyle(SizeType.Absolute, 230), new ColumnStyle(SizeType.Percent, 100) } };

    /// <summary>Adds a row of a label and its input; the input is named by the label for screen readers.</summary>
    public static T Field<T>(TableLayoutPanel table, string label, T input) where T : Control
    {
        input.AccessibleName = label;
        input.Dock = DockStyle.Fill;
        table.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true });
        table.Controls.Add(input);
        return input;
    }

    public static FlowLayoutPanel Bar(DockStyle dock, params Control[] controls)
    {
        var bar = new FlowLayoutPanel { Dock = dock, Height = 58, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        bar.Controls.AddRange(controls);
        return bar;
    }

    public static DataGridView Grid(params string[] columns)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false,
            RowHeadersVisible = false, ScrollBars = ScrollBars.Vertical, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Theme.Surface, BorderStyle = BorderStyle.None
        };
        foreach (var column in columns) grid.Columns.Add(column, column);
        return grid;
    }
}
