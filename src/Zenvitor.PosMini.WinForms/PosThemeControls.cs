/*
 * Holds the owner-drawn controls for the till's themed screen parts. The action button is a
 * focusable control made from a table of icon, caption and shortcut label. Mouse handlers are
 * attached to it and to every child, so the whole surface acts as one. It raises Click on a
 * release inside it or on Enter or Space, and it raises LongPressed after a held press. Its
 * colours are worked out again in UpdateVisualState from theme, role, hover, press and enabled
 * state. The status card paints its own header tile, either an icon with caption and value or
 * status text, or a brand block, using the light colours until ApplyTheme is called.
 */
namespace Zenvitor.PosMini.WinForms;

internal sealed class PosActionButton : UserControl, IPosThemeAware
{
    /// <summary>
    /// A press held this long, without moving more than 12 pixels, becomes a long press instead of
    /// a click.
    /// </summary>
    private const int LongPressMilliseconds = 700;

    private readonly TableLayoutPanel _layout = new();
    private readonly PictureBox _icon = new();
    private readonly Label _caption = new();
    private readonly Label _shortcut = new();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so TriggerLongPress can touch the
    /// controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _longPressTimer = new() { Interval = LongPressMilliseconds };
    private PosThemeColors _colors = PosTheme.Light;
    private PosThemeRole _role;
    private bool _hover;
    private bool _pressed;
    /// <summary>
    /// Set when the timer fired during the current press, so the following MouseUp only ends the
    /// press and raises no Click.
    /// </summary>
    private bool _longPressTriggered;
    /// <summary>
    /// Stored in screen coordinates from Control.MousePosition and compared against it in
    /// MouseMove.
    /// </summary>
    private Point _pressOrigin;
    private string _iconName;
    /// <summary>
    /// Set by ApplyDensity; it picks the shortcut column width and the icon size, which is 24 or
    /// 28.
    /// </summary>
    private bool _compact;

    internal PosActionButton(string caption, string iconName, string shortcut = "")
    {
        _iconName = iconName;
        Height = PosLayout.ActionHeight;
        Cursor = Cursors.Hand;
        TabStop = true;
        // The fill-docked layout covers the button's own surface, so OnPaint draws on both, in the
        // button's coordinates: the 4-pixel padding leaves a top and bottom band of the button for
        // the border's and focus ring's lines across, and the layout shows their side lines and
        // the accent strip in its side padding.
        Padding = new Padding(0, 4, 0, 4);
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        _layout.Dock = DockStyle.Fill;
        _layout.Margin = Padding.Empty;
        _layout.Padding = new Padding(18, 0, 14, 0);
        _layout.ColumnCount = 3;
        _layout.RowCount = 1;
        _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The shortcut column starts at zero width; the Shortcut setter widens it when there is
        // text.
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));

        _icon.Dock = DockStyle.Fill;
        _icon.SizeMode = PictureBoxSizeMode.CenterImage;
        _icon.Margin = Padding.Empty;

        _caption.Dock = DockStyle.Fill;
        _caption.TextAlign = ContentAlignment.MiddleLeft;
        _caption.Font = new Font("Segoe UI Semibold", 12F);
        _caption.Margin = new Padding(4, 0, 4, 0);

        _shortcut.Dock = DockStyle.Fill;
        _shortcut.TextAlign = ContentAlignment.MiddleCenter;
        _shortcut.Font = new Font("Segoe UI Semibold", 9F);
        _shortcut.Margin = new Padding(4, 14, 0, 14);

        _layout.Controls.Add(_icon, 0, 0);
        _layout.Controls.Add(_caption, 1, 0);
        _layout.Controls.Add(_shortcut, 2, 0);
        Controls.Add(_layout);
        _layout.Paint += (_, e) => { e.Graphics.TranslateTransform(-_layout.Left, -_layout.Top); OnPaint(e); };

        Caption = caption;
        Shortcut = shortcut;
        // The pointer wiring runs after the children are added, because WirePointer walks Controls
        // recursively and misses any control added later.
        _longPressTimer.Tick += (_, _) => TriggerLongPress();
        WirePointer(this);
    }

    internal event EventHandler? LongPressed;

    internal string Caption
    {
        get => _caption.Text;
        set
        {
            _caption.Text = value;
            AccessibleName = value;
        }
    }

    internal string IconName
    {
        get => _iconName;
        set
        {
            _iconName = value;
            // The icon image is set only in UpdateVisualState, so changing the name takes effect
            // through this call.
            UpdateVisualState();
        }
    }

    internal string Shortcut
    {
        get => _shortcut.Text;
        set
        {
            _shortcut.Text = value;
            // A blank shortcut collapses the column to 0; otherwise it is 54 pixels when compact
            // and 70 when not, so "F2" on a compact screen gets 54.
            _layout.ColumnStyles[2].Width = string.IsNullOrWhiteSpace(value) ? 0 : _compact ? 54 : 70;
        }
    }

    internal void ApplyDensity(PosDensity density)
    {
        _compact = density.Compact;
        Height = density.ActionHeight;
        _layout.Padding = new Padding(density.Compact ? 14 : 18, 0, density.Compact ? 10 : 14, 0);
        _layout.ColumnStyles[0].Width = density.Compact ? 34 : 40;
        // The fonts replaced here were made by this button, so each is disposed once its successor
        // is set.
        using (_caption.Font) _caption.Font = new Font("Segoe UI Semibold", density.Compact ? 10F : 12F);
        using (_shortcut.Font) _shortcut.Font = new Font("Segoe UI Semibold", density.Compact ? 8F : 9F);
        _shortcut.Margin = new Padding(4, density.Compact ? 11 : 14, 0, density.Compact ? 11 : 14);
        // Assigning the value back runs the setter again, so the column width follows the new
        // compact flag instead of keeping the old width.
        Shortcut = Shortcut;
    }

    public void ApplyTheme(PosThemeColors colors, PosThemeRole role)
    {
        _colors = colors;
        _role = role;
        UpdateVisualState();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        UpdateVisualState();
    }

    protected override void OnEnter(EventArgs e)
    {
        base.OnEnter(e);
        Invalidate(true);
    }

    protected override void OnLeave(EventArgs e)
    {
        base.OnLeave(e);
        // Clearing the press on focus loss stops a later key-up from raising Click for a key-down
        // that was interrupted.
        _pressed = false;
        Invalidate(true);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped before it is disposed, so no Tick reaches a disposed button.
            _longPressTimer.Stop();
            _longPressTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The key-down only marks the press; the click waits for the key-up, as a mouse click
        // waits for release.
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
        {
            _pressed = true;
            Invalidate();
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Requiring _pressed means a key-up whose key-down went to another control does not click.
        if (_pressed && (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space))
        {
            _pressed = false;
            Invalidate();
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }

        base.OnKeyUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Width − 1 and Height − 1 keep the right and bottom border lines inside the client area.
        using var border = new Pen(_role == PosThemeRole.PrimaryAction ? _colors.Brand : _colors.Border);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

        if (_role == PosThemeRole.PrimaryAction)
        {
            using var accent = new SolidBrush(Color.FromArgb(90, Color.White));
            // A 4-pixel translucent white strip on the left edge marks the primary action.
            e.Graphics.FillRectangle(accent, 0, 0, 4, Height);
        }

        if (!Focused) return;
        // The focus ring is inset 3 pixels; it is white on a primary button because that surface
        // is the brand colour.
        using var focus = new Pen(_role == PosThemeRole.PrimaryAction ? Color.White : _colors.Brand, 2);
        e.Graphics.DrawRectangle(focus, 3, 3, Width - 7, Height - 7);
    }

    /// <summary>
    /// The same handlers go on every nested control. They read this button's ClientRectangle and
    /// PointToClient, so positions stay button-relative whichever child raised the event.
    /// </summary>
    private void WirePointer(Control root)
    {
        root.MouseEnter += (_, _) =>
        {
            _hover = true;
            UpdateVisualState();
        };

        root.MouseLeave += (_, _) =>
        {
            // MouseLeave also fires when the pointer moves from the button onto its own child, so
            // hover is kept while the cursor is still inside the button's bounds.
            if (!ClientRectangle.Contains(PointToClient(Control.MousePosition)))
            {
                _hover = false;
                _pressed = false;
                UpdateVisualState();
            }
        };

        root.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            Focus();
            _pressed = true;
            _longPressTriggered = false;
            _pressOrigin = Control.MousePosition;
            // The long-press timer runs only when LongPressed has a subscriber; otherwise every
            // press ends as a plain click.
            if (LongPressed is not null) _longPressTimer.Start();
            UpdateVisualState();
        };

        root.MouseMove += (_, e) =>
        {
            if (!_pressed || e.Button != MouseButtons.Left) return;
            // Moving more than 12 pixels on either axis cancels only the long press. For example,
            // 10 right and 13 down cancels it, but the press stays, so the release can still
            // click.
            if (Math.Abs(Control.MousePosition.X - _pressOrigin.X) > 12 ||
                Math.Abs(Control.MousePosition.Y - _pressOrigin.Y) > 12)
            {
                _longPressTimer.Stop();
            }
        };

        root.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            _longPressTimer.Stop();

            // A press that already fired LongPressed is reset here and never also raises Click.
            if (_longPressTriggered)
            {
                _longPressTriggered = false;
                _pressed = false;
                UpdateVisualState();
                return;
            }

            if (!_pressed) return;
            _pressed = false;
            UpdateVisualState();
            // Click fires only when the release point is inside the button, so dragging off before
            // release cancels it.
            if (ClientRectangle.Contains(PointToClient(Control.MousePosition))) OnClick(EventArgs.Empty);
        };

        foreach (Control child in root.Controls)
        {
            WirePointer(child);
        }
    }

    private void TriggerLongPress()
    {
        // Stopping first makes the timer fire once per press instead of every 700 ms.
        _longPressTimer.Stop();
        // Covers a press that ended, or a subscriber that left, between the timer start and the
        // tick.
        if (!_pressed || LongPressed is null) return;

        _longPressTriggered = true;
        _pressed = false;
        UpdateVisualState();
        LongPressed(this, EventArgs.Empty);
    }

    private void UpdateVisualState()
    {
        // Handlers and the timer can call this after disposal; the guard avoids touching disposed
        // child controls.
        if (IsDisposed) return;
        var primary = _role == PosThemeRole.PrimaryAction;
        var surface = primary ? _colors.Brand :
            _role == PosThemeRole.Header ? _colors.Header : _colors.ButtonSurface;

        // Pressed darkens the surface by 7% and takes priority over hover; hover lightens a
        // primary surface by 6% or switches to SurfaceHover.
        if (_pressed) surface = ControlPaint.Dark(surface, .07f);
        else if (_hover) surface = primary ? ControlPaint.Light(surface, .06f) : _colors.SurfaceHover;

        var primaryText = primary ? Color.White : _role == PosThemeRole.Danger ? _colors.Danger : _colors.TextPrimary;
        var icon = primary ? Color.White : _role == PosThemeRole.Danger ? _colors.Danger : _colors.TextSecondary;
        // Disabled colours override role, hover and press.
        if (!Enabled)
        {
            surface = _colors.BackgroundAlt;
            primaryText = _colors.TextMuted;
            icon = _colors.TextMuted;
        }

        BackColor = _layout.BackColor = _icon.BackColor = _caption.BackColor = surface;
        _caption.ForeColor = primaryText;
        // The bitmap comes from the icon cache, so repeated state changes with the same colour and
        // size reuse one image.
        _icon.Image = PosIconProvider.Get(_iconName, icon, _compact ? 24 : 28);
        // A primary button uses a fixed ARGB badge colour that does not come from the theme.
        _shortcut.BackColor = primary ? Color.FromArgb(145, 21, 56) :
            _role == PosThemeRole.Header ? _colors.BackgroundAlt : _colors.Surface;
        _shortcut.ForeColor = primary ? Color.White : Enabled ? _colors.TextSecondary : _colors.TextMuted;
        Invalidate();
    }
}

internal class PosStatusCard : UserControl, IPosThemeAware
{
    /// <summary>
    /// These fonts are static and shared by every card, so instances create none of their own.
    /// </summary>
    private static readonly Font CaptionFont = new("Segoe UI Semibold", 8.5F);
    private static readonly Font DetailFont = new("Segoe UI Semibold", 10F);
    private static readonly Font CompactCaptionFont = new("Segoe UI Semibold", 7F);
    private static readonly Font CompactDetailFont = new("Segoe UI Semibold", 8.5F);
    private static readonly Font BrandFont = new("Segoe UI", 21F, FontStyle.Bold);
    private static readonly Font CompactBrandFont = new("Segoe UI", 17F, FontStyle.Bold);
    private static readonly Font VersionFont = new("Segoe UI", 9F);
    private PosThemeColors _colors = PosTheme.Light;
    private PosThemeRole _role;

    internal PosStatusCard(string caption, string detail, string iconName)
    {
        Caption = caption;
        Detail = detail;
        IconName = iconName;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    internal string Caption { get; set; }
    internal string Detail { get; set; }
    internal string StatusText { get; set; } = string.Empty;
    internal string IconName { get; set; }

    public void ApplyTheme(PosThemeColors colors, PosThemeRole role)
    {
        _colors = colors;
        _role = role;
        BackColor = colors.Header;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var background = new SolidBrush(_colors.Header);
        e.Graphics.FillRectangle(background, ClientRectangle);
        using var divider = new Pen(_colors.Border);
        e.Graphics.DrawLine(divider, Width - 1, 14, Width - 1, Height - 15);
        if (_role == PosThemeRole.Brand)
        {
            PaintBrand(e.Graphics);
            return;
        }

        // Compact text applies when the tile is short or narrow, for example 140 wide or 80 high.
        var compact = Height < 86 || Width < 150;
        var captionFont = compact ? CompactCaptionFont : CaptionFont;
        var detailFont = compact ? CompactDetailFont : DetailFont;
        var tone = _role switch
        {
            PosThemeRole.Positive => _colors.Positive,
            PosThemeRole.Warning => _colors.Warning,
            PosThemeRole.Danger => _colors.Danger,
            _ => _colors.TextSecondary
        };
        // The icon uses its own 84-pixel height limit, separate from the 86 used for compact text.
        var iconSize = Height < 84 ? 22 : 26;
        e.Graphics.DrawImage(PosIconProvider.Get(IconName, tone, iconSize), 14, (Height - iconSize) / 2, iconSize, iconSize);
        // Text starts 11 pixels after the icon, for example 14 + 26 + 11 = 51.
        var textLeft = 14 + iconSize + 11;
        TextRenderer.DrawText(e.Graphics, Caption, captionFont,
            new Rectangle(textLeft, compact ? 10 : 13, Width - textLeft - 8, 19), _colors.TextSecondary,
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        var detailBounds = new Rectangle(textLeft, compact ? 29 : 33, Width - textLeft - 8, Height - (compact ? 34 : 39));

        if (string.IsNullOrWhiteSpace(StatusText))
        {
            TextRenderer.DrawText(e.Graphics, Detail, detailFont, detailBounds,
                _colors.TextPrimary, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            return;
        }

        // The status takes its measured width plus 2, capped at the detail width. With a 200-pixel
        // area and a 60-pixel status, the value gets 200 − 60 − 5 = 135 on the left, and the
        // status is right-aligned in the last 60.
        var statusWidth = Math.Min(detailBounds.Width, TextRenderer.MeasureText(StatusText, detailFont).Width + 2);
        var valueGap = string.IsNullOrWhiteSpace(Detail) ? 0 : 5;
        // When the status fills the whole area, the value text is not drawn at all.
        var valueWidth = Math.Max(0, detailBounds.Width - statusWidth - valueGap);
        if (valueWidth > 0)
        {
            TextRenderer.DrawText(e.Graphics, Detail, detailFont,
                new Rectangle(detailBounds.X, detailBounds.Y, valueWidth, detailBounds.Height),
                _colors.TextPrimary, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        TextRenderer.DrawText(e.Graphics, StatusText, detailFont,
            new Rectangle(detailBounds.Right - statusWidth, detailBounds.Y, statusWidth, detailBounds.Height),
            tone, TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);
    }

    private void PaintBrand(Graphics graphics)
    {
        // The brand block uses a wider 270-pixel limit than the status layout because its logo and
        // heading are larger.
        var compact = Height < 86 || Width < 270;
        var font = compact ? CompactBrandFont : BrandFont;
        var logoSize = compact ? 38 : 56;
        graphics.DrawImage(PosIconProvider.Get(IconName, _colors.Brand, logoSize),
            14, (Height - logoSize) / 2, logoSize, logoSize);
        var textLeft = 14 + logoSize + 12;
        // The "ZENVITOR" width is measured so that "POS" follows 4 pixels later in the brand colour,
        // with no padding on either part.
        var zenvitorWidth = TextRenderer.MeasureText(graphics, "ZENVITOR", font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
        TextRenderer.DrawText(graphics, "ZENVITOR", font, new Point(textLeft, compact ? 15 : 12), _colors.TextPrimary,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(graphics, "POS", font, new Point(textLeft + zenvitorWidth + 4, compact ? 15 : 12), _colors.Brand,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        // The detail line has a fixed top of 51 and fills the height that remains below it.
        TextRenderer.DrawText(graphics, Detail, VersionFont, new Rectangle(textLeft, 51, Width - textLeft - 8, Height - 54),
            _colors.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// Adds nothing to the status card; it takes the same constructor arguments and draws the same way.
/// </summary>
internal sealed class PosHeaderCard(string caption, string detail, string iconName) : PosStatusCard(caption, detail, iconName);
