/*
 * Builds a three-row search field: a title, a bordered input host holding a barcode icon, the text
 * box and a shortcut chip, and a feedback line underneath. Focus on the text box switches on a
 * thicker brand-coloured inner border drawn in OnPaint, and the theme and density calls restyle
 * the child controls. A left press held still for 700 ms anywhere on the control or its children
 * raises LongPressed once, through a one-shot timer that movement or release cancels.
 */
namespace Zenvitor.PosMini.WinForms;

/// <summary>
/// Single-responsibility product search/barcode control. A distinctly themed input lives in a
/// bordered field with a barcode icon, keyboard shortcut chip and a validation/error line.
/// </summary>
internal sealed class PosSearchControl : UserControl, IPosThemeAware
{
    private const int LongPressMilliseconds = 700;
    private readonly TableLayoutPanel _layout = new();
    private readonly Panel _inputHost = new();
    private readonly PictureBox _icon = new();
    private readonly Label _shortcut = new();
    private readonly Label _title = new();
    private readonly System.Windows.Forms.Timer _longPressTimer = new() { Interval = LongPressMilliseconds };
    private Color _border;
    private Color _focusBorder;
    private bool _focused;
    /// <summary>
    /// True only between a qualifying press and its firing or cancellation, so the timer tick knows
    /// whether the press still counts.
    /// </summary>
    private bool _longPressPending;
    /// <summary>
    /// Stored in screen coordinates, so presses and moves on different child controls compare
    /// against the same origin.
    /// </summary>
    private Point _pressOrigin;

    internal PosSearchControl()
    {
        _layout.Dock = DockStyle.Fill;
        _layout.Padding = new Padding(16, 9, 16, 7);
        _layout.RowCount = 3;
        _layout.ColumnCount = 1;
        // Rows are a 26-pixel title, the input host taking all remaining height, and a 22-pixel
        // feedback line; ApplyDensity later resizes rows 0 and 2 by index.
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        _title.Dock = DockStyle.Fill;
        _title.Text = "Adicionar produto";
        _title.TextAlign = ContentAlignment.MiddleLeft;
        _title.Font = new Font("Segoe UI Semibold", 10.5f);
        _title.Margin = Padding.Empty;
        _inputHost.Dock = DockStyle.Fill;
        _inputHost.Padding = new Padding(0, 8, 0, 8);
        _inputHost.Margin = Padding.Empty;
        _icon.Dock = DockStyle.Left;
        _icon.Width = 76;
        _icon.SizeMode = PictureBoxSizeMode.CenterImage;
        _shortcut.Dock = DockStyle.Right;
        _shortcut.Width = 50;
        _shortcut.Text = "F4";
        _shortcut.TextAlign = ContentAlignment.MiddleCenter;
        _shortcut.Font = new Font("Segoe UI Semibold", 9.5f);
        _shortcut.Margin = new Padding(6, 8, 6, 8);
        Input = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 15f), PlaceholderText = "Digite ou leia o código de barras e pressione ENTER…", Margin = Padding.Empty };
        FeedbackLabel = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f), TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty, AutoEllipsis = true };
        // The Fill text box is added first so the Right chip and Left icon, added after it, take
        // their edges before the text box fills the middle.
        _inputHost.Controls.Add(Input);
        _inputHost.Controls.Add(_shortcut);
        _inputHost.Controls.Add(_icon);
        _layout.Controls.Add(_title, 0, 0);
        _layout.Controls.Add(_inputHost, 0, 1);
        _layout.Controls.Add(FeedbackLabel, 0, 2);
        Controls.Add(_layout);
        // The fill-docked layout and the input host cover this control's surface, so OnPaint draws
        // on them: the outer border on the layout, the input border, moved to the host's own
        // coordinates, on the host. Focus changes repaint them too.
        _layout.Paint += (_, e) => OnPaint(e);
        _inputHost.Paint += (_, e) => { e.Graphics.TranslateTransform(-_inputHost.Left, -_inputHost.Top); OnPaint(e); };
        Input.Enter += (_, _) => { _focused = true; Invalidate(true); };
        Input.Leave += (_, _) => { _focused = false; Invalidate(true); };
        // The timer is one-shot: it stops at once and fires only if the press is still pending and
        // a handler is still attached.
        _longPressTimer.Tick += (_, _) =>
        {
            _longPressTimer.Stop();
            if (!_longPressPending || LongPressed == null)
            {
                return;
            }

            _longPressPending = false;
            LongPressed(this, EventArgs.Empty);
        };
        // Wires the handlers into the controls that exist now; children added to this control
        // later do not report long presses.
        WireLongPress(this);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    internal TextBox Input { get; }
    internal Label FeedbackLabel { get; }
    internal string TitleText { get => _title.Text; set => _title.Text = value; }
    internal string ShortcutText
    {
        get => _shortcut.Text;
        // A blank shortcut hides the chip, which lets the text box widen into its space.
        set { _shortcut.Text = value; _shortcut.Visible = !string.IsNullOrWhiteSpace(value); }
    }

    internal event EventHandler? LongPressed;

    internal void ApplyDensity(PosDensity density)
    {
        _layout.Padding = new Padding(density.Compact ? 12 : 16, density.Compact ? 6 : 9, density.Compact ? 12 : 16, density.Compact ? 4 : 7);
        _layout.RowStyles[0].Height = density.Compact ? 22 : 26;
        _layout.RowStyles[2].Height = density.Compact ? 18 : 22;
        // The fonts replaced here were made by this control, so each is disposed once its successor
        // is set.
        using (_title.Font) _title.Font = new Font("Segoe UI Semibold", density.Compact ? 9f : 10.5f);
        using (Input.Font) Input.Font = new Font("Segoe UI", density.Compact ? 12.5f : 15f);
        using (FeedbackLabel.Font) FeedbackLabel.Font = new Font("Segoe UI", density.Compact ? 8.5f : 9f);
        _icon.Width = density.Compact ? 60 : 76;
    }

    public void ApplyTheme(PosThemeColors colors, PosThemeRole role)
    {
        BackColor = _layout.BackColor = colors.Surface;
        _inputHost.BackColor = Input.BackColor = _icon.BackColor = colors.BackgroundAlt;
        Input.ForeColor = colors.TextPrimary;
        _title.BackColor = FeedbackLabel.BackColor = Color.Transparent;
        _title.ForeColor = colors.TextSecondary;
        FeedbackLabel.ForeColor = colors.TextMuted;
        _shortcut.BackColor = colors.Surface;
        _shortcut.ForeColor = colors.TextSecondary;
        _icon.Image = PosIconProvider.Get("barcode", colors.Brand, 34);
        _border = colors.Border;
        _focusBorder = colors.Brand;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var outer = new Pen(_border);
        e.Graphics.DrawRectangle(outer, 0, 0, Width - 1, Height - 1);
        // A focused field gets a 2-pixel brand pen, pulled in by one pixel on each side so the
        // thicker line stays inside the host; a 300 by 60 host becomes 298 by 58, and Math.Max
        // keeps the drawn size at least 1 when the host collapses.
        using var inner = new Pen(_focused ? _focusBorder : _border, _focused ? 2 : 1);
        var rect = _inputHost.Bounds;
        rect.Inflate(_focused ? -1 : 0, _focused ? -1 : 0);
        e.Graphics.DrawRectangle(inner, rect.X, rect.Y, Math.Max(1, rect.Width - 1), Math.Max(1, rect.Height - 1));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stops and disposes the long-press timer, which the control creates itself.
            _longPressTimer.Stop();
            _longPressTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    private void WireLongPress(Control root)
    {
        root.MouseDown += (_, e) =>
        {
            // Presses start only with the left button and only when someone listens, so a control
            // with no subscriber never runs the timer.
            if (e.Button != MouseButtons.Left || LongPressed == null)
            {
                return;
            }

            _longPressPending = true;
            _pressOrigin = MousePosition;
            _longPressTimer.Start();
        };
        root.MouseMove += (_, e) =>
        {
            if (!_longPressPending || e.Button != MouseButtons.Left)
            {
                return;
            }

            // Moving more than 12 pixels on either axis counts as a drag and cancels; a move from
            // x 100 to 113 cancels, one to 112 does not.
            if (Math.Abs(Control.MousePosition.X - _pressOrigin.X) > 12 || Math.Abs(Control.MousePosition.Y - _pressOrigin.Y) > 12)
            {
                CancelLongPress();
            }
        };
        root.MouseUp += (_, e) =>
        {
            // Releasing before 700 ms cancels; releasing afterwards changes nothing because the
            // tick has already cleared the pending flag.
            if (e.Button == MouseButtons.Left)
            {
                CancelLongPress();
            }
        };
        foreach (Control child in root.Controls)
        {
            WireLongPress(child);
        }
    }

    private void CancelLongPress()
    {
        _longPressTimer.Stop();
        _longPressPending = false;
    }
}
