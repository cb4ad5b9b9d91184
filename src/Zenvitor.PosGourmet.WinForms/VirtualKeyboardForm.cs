/*
 * Touch keypad for a number. EditNumber opens it on a NumericUpDown's value; the first key typed
 * replaces that value, as a calculator does. OK (or Enter) keeps a typed number rounded to the
 * control's decimals and held inside its range, writes it back and returns true; CANCELAR (or
 * Escape) returns false and leaves the control as it was. The physical keyboard types too.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

public sealed class VirtualKeyboardForm : Form
{
    /// <summary>
    /// The separator is read from the current culture on each use, so both the key label and the
    /// parsing follow the same culture.
    /// </summary>
    private static string Separator => NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
    private readonly Label _display;
    /// <summary>
    /// While this is true, the next key starts from an empty display instead of the start value.
    /// </summary>
    private bool _fresh = true;
    /// <summary>
    /// This is set only by Confirm, and only when the display parses as a number.
    /// </summary>
    private decimal _value;

    private VirtualKeyboardForm(string start, bool decimals)
    {
        Text = "Teclado numérico";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        ClientSize = new Size(380, 470);
        BackColor = Theme.Background;
        KeyPreview = true;
        _display = new Label { Dock = DockStyle.Top, Height = 74, Text = start, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(12, 0, 12, 0), BackColor = Theme.Input, ForeColor = Theme.Text, Font = new Font("Segoe UI", 26F, FontStyle.Bold) };
        var keys = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5, Padding = new Padding(6) };
        for (var i = 0; i < 3; i++) keys.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3F));
        for (var i = 0; i < 5; i++) keys.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
        // A keypad for whole numbers has no separator key; the clear key C takes its place.
        foreach (var key in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", decimals ? Separator : "C", "0", "⌫" })
            keys.Controls.Add(Key(key, Theme.NavySoft, () => Type(key)));
        var cancel = Key("CANCELAR", Theme.Muted, () => DialogResult = DialogResult.Cancel);
        var ok = Key("OK", Theme.Green, Confirm);
        keys.Controls.Add(cancel);
        keys.Controls.Add(ok);
        keys.SetColumnSpan(ok, 2);
        Controls.Add(keys);
        Controls.Add(_display);
        // With CancelButton set, Escape cancels the same way the CANCELAR button does.
        CancelButton = cancel;
        KeyPress += (_, e) =>
        {
            if (char.IsDigit(e.KeyChar)) Type(e.KeyChar.ToString());
            else if (e.KeyChar is '.' or ',' && decimals) Type(Separator);
            else if (e.KeyChar == '\b') Type("⌫");
        };
    }

    public static bool EditNumber(Control? owner, NumericUpDown input, out decimal value)
    {
        // When the keypad is cancelled, value is 0 and the control is left unchanged.
        value = 0;
        using var form = new VirtualKeyboardForm(input.Value.ToString("F" + input.DecimalPlaces, CultureInfo.CurrentCulture), input.DecimalPlaces > 0);
        if (ModalMask.ShowDialog(form, owner) != DialogResult.OK)
            return false;
        // Math.Round rounds half to even, so 12.345 with two decimals becomes 12.34. The result is
        // then held inside the range; with a Maximum of 100, a typed 250 becomes 100.
        value = Math.Clamp(Math.Round(form._value, input.DecimalPlaces), input.Minimum, input.Maximum);
        input.Value = value;
        return true;
    }

    // Buttons would take Enter as their own click, so Enter is caught before them.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData != Keys.Enter)
            return base.ProcessCmdKey(ref msg, keyData);
        Confirm();
        return true;
    }

    /// <summary>
    /// Example: with a fresh display showing "12,50", pressing 3 gives "3". A separator on an empty
    /// display gives "0,", and a second separator is ignored. Backspace on a fresh display empties
    /// it.
    /// </summary>
    private void Type(string key)
    {
        var text = _fresh ? string.Empty : _display.Text;
        _fresh = false;
        _display.Text = key switch
        {
            "C" => string.Empty,
            "⌫" => text.Length > 0 ? text[..^1] : text,
            _ when key == Separator && (text.Contains(Separator) || text.Length == 0) => text.Length == 0 ? "0" + key : text,
            _ => text + key
        };
    }

    private void Confirm()
    {
        // An empty or unparsable display, for example after C, keeps the dialog open.
        if (decimal.TryParse(_display.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out _value))
            DialogResult = DialogResult.OK;
    }

    private static Button Key(string text, Color color, Action press)
    {
        var button = Theme.Button(text, color, 60);
        button.Dock = DockStyle.Fill;
        button.TabStop = false;
        // Labels longer than two characters get the smaller font, so "OK" is drawn at 16 and
        // "CANCELAR" at 12.
        button.Font = new Font("Segoe UI Semibold", text.Length > 2 ? 12F : 16F);
        button.Click += (_, _) => press();
        return button;
    }
}
