/*
 * Draws the till's custom controls itself with GDI+ and TextRenderer instead of using the default
 * visuals. Each class implements IPosThemeAware: a caller passes a PosThemeColors set to
 * ApplyTheme, and the control stores it, updates BackColor and repaints. Until then every control
 * paints with PosTheme.Light. The button and the search box share a long-press pattern: a 700 ms
 * WinForms timer starts on left mouse down, stops on release or leave, and raises LongPressed when
 * it ticks. ConfigureSalesGrid must run before the grid's ApplyDensity, which looks up the
 * Description column that it creates.
 */
namespace Zenvitor.PosMini.WinForms;

using System.Reflection;
using System.Drawing.Drawing2D;

using System.ComponentModel;

/// <summary>
/// Shows an embedded logo, a spaced caption under it and a green cross to its right, and swaps
/// between light and dark logo variants when the theme changes.
/// </summary>
internal sealed class PharmacyBrand : Control, IPosThemeAware
{
    /// <summary>
    /// Owned bitmap copy of the embedded logo, disposed on reload and in Dispose; OnPaint skips the
    /// image while it is null.
    /// </summary>
    private Image? _logo;
    /// <summary>
    /// Records which variant _logo holds, so ApplyTheme reloads only when the dark/light choice
    /// changes.
    /// </summary>
    private bool _dark;
    private PosThemeColors _colors = PosTheme.Light;
    internal PharmacyBrand()
    {
        DoubleBuffered = true;
        // The layout is computed from Width and Height, so any resize must repaint the whole
        // control.
        SetStyle(ControlStyles.ResizeRedraw, true);
        AccessibleName = "Zenvitor Farmácia";
    }
    public void ApplyTheme(PosThemeColors colors, PosThemeRole role)
    {
        _colors = colors;
        // Only a colour set equal to PosTheme.Dark picks the dark logo; every other set, including
        // custom dark ones, picks the light logo.
        var isDark = colors == PosTheme.Dark;
        // Reloads on the first call or when darkness flips; repeated calls with the same darkness
        // keep the current bitmap.
        if (_logo == null || isDark != _dark)
        {
            _dark = isDark;
            // Cleared with the dispose, so a variant with no resource leaves no disposed bitmap
            // for OnPaint to draw.
            _logo?.Dispose();
            _logo = null;
            var assembly = Assembly.GetExecutingAssembly();
            var suffix = isDark ? "zenvitor-logo-dark.png" : "zenvitor-logo-light.png";
            // Resource names carry a namespace prefix, so the match is on the file-name suffix,
            // ignoring case, and the first match wins.
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (resourceName != null)
            {
                using var stream = assembly.GetManifestResourceStream(resourceName);
                // The image is copied into a new Bitmap before the stream is disposed, because a
                // GDI+ image built from a stream needs that stream open for its whole lifetime.
                using var loaded = Image.FromStream(stream!);
                _logo = new Bitmap(loaded);
            }
        }
        BackColor = colors.Surface;
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The logo box is capped at 140×42 and shrinks to leave 65 px on the right for the cross
        // and 17 px below for the caption; a 180×50 control gives a 115×33 logo.
        int logoWidth = Math.Min(140, Width - 65),
            logoHeight = Math.Min(42, Height - 17);
        if (_logo != null) e.Graphics.DrawImage(_logo, new Rectangle(0, 0, logoWidth, logoHeight));
        using var font = new Font("Segoe UI", 8.2f, FontStyle.Bold);
        // The caption strip is 17 px high, starts one pixel above the logo's bottom edge and is
        // centred across the logo width.
        TextRenderer.DrawText(e.Graphics, "F A R M Á C I A", font, new Rectangle(0, logoHeight - 1, logoWidth, 17), _colors.TextSecondary, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        // The cross starts 12 px right of the logo and is centred vertically for a 32 px box, but
        // never closer than 3 px to the top; at Height 50 that is (50-32)/2 = 9.
        int crossX = logoWidth + 12,
            crossY = Math.Max(3, (Height - 32) / 2);
        using var greenBrush = new SolidBrush(_colors.Positive);
        // Two 11×33 bars overlap in their middle thirds to form a plus: the vertical bar is
        // shifted 11 px right and the horizontal bar 11 px down.
        e.Graphics.FillRectangle(greenBrush, crossX + 11, crossY, 11, 33);
        e.Graphics.FillRectangle(greenBrush, crossX, crossY + 11, 33, 11);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) _logo?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Flat themed button that paints an icon, a caption, an optional subtitle and a shortcut hint
/// itself. Enter or Space activate it, and it swallows the normal Click that follows a long press.
/// </summary>
internal sealed class PharmacyActionButton : Control, IPosThemeAware
{
    /// <summary>
    /// The hold timer starts only when this event has a subscriber, so without one the button acts
    /// as a plain click button.
    /// </summary>
    internal event EventHandler? LongPressed;
    private PosThemeRole _role;
    private PosThemeColors _colors = PosTheme.Light;
    /// <summary>
    /// Hold time for a long press in milliseconds; the button owns the timer and disposes it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _hold = new() { Interval = 700 };
    /// <summary>
    /// True while the left mouse button or Enter/Space is down; this drives the darker pressed
    /// background.
    /// </summary>
    private bool _pressed;
    /// <summary>
    /// Set when a long press fires, so that the Click raised by the following mouse up is dropped
    /// once.
    /// </summary>
    private bool _held;
    private bool _hover;
    private bool _compact;
    private string _caption, _iconName, _shortcut;
    internal string Subtitle { get; set; } = "";
    internal PharmacyActionButton(string caption, string icon, string shortcut)
    {
        _caption = caption; _iconName = icon; _shortcut = shortcut;
        Cursor = Cursors.Hand; TabStop = true; Height = 48;
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        // Fires at most once per press: the timer stops itself, and the event is raised only if
        // the press is still active, so releasing or leaving before 700 ms cancels it.
        _hold.Tick += (_, _) =>
        {
            _hold.Stop();
            if (_pressed && LongPressed != null)
            {
                // Clearing _pressed ends the pressed look at once, and _held makes OnClick skip
                // the click that WinForms raises on mouse release.
                _held = true; _pressed = false;
                LongPressed(this, EventArgs.Empty);
                Invalidate();
            }
        };
    }
    internal string Caption { get => _caption; set { _caption = value; Invalidate(); } }
    internal string IconName { get => _iconName; set { _iconName = value; Invalidate(); } }
    internal string Shortcut { get => _shortcut; set { _shortcut = value; Invalidate(); } }
    internal bool Compact { get => _compact; set { _compact = value; Invalidate(); } }
    internal void ApplyDensity(PosDensity density) => Compact = density.Compact;
    public void ApplyTheme(PosThemeColors colors, PosThemeRole role)
    {
        _colors = colors; _role = role;
        // Primary actions fill with the brand colour; all other roles use the surface colour.
        BackColor = role == PosThemeRole.PrimaryAction ? colors.Brand : colors.Surface;
        Invalidate();
    }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving the control cancels both the pressed look and any pending long press.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; _hold.Stop(); Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // Focus moves here so the focus frame and keyboard activation follow the pointer;
            // _held is reset so an earlier long press cannot swallow this click.
            Focus(); _pressed = true; _held = false;
            if (LongPressed != null) _hold.Start();
            Invalidate();
        }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { _hold.Stop(); _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnClick(EventArgs e)
    {
        // Raises Click unless a long press just fired, then resets the flag so that only one click
        // is dropped.
        if (!_held) base.OnClick(e);
        _held = false;
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter and Space only show the pressed state here; the click comes on key up.
        if (e.KeyCode is Keys.Enter or Keys.Space) { _pressed = true; e.Handled = true; Invalidate(); }
        base.OnKeyDown(e);
    }
    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Clicks only while _pressed is still set, so a key released without a matching press on
        // this control does nothing.
        if (_pressed && e.KeyCode is Keys.Enter or Keys.Space)
        {
            _pressed = false; e.Handled = true; Invalidate();
            // Goes through OnClick, so the _held check applies to keyboard activation too.
            OnClick(EventArgs.Empty);
        }
        base.OnKeyUp(e);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var primary = _role == PosThemeRole.PrimaryAction;
        // Disabled buttons use muted text whatever their role; otherwise primary buttons draw
        // white on brand and the others use primary text.
        var foreground = !Enabled ? _colors.TextMuted : primary ? Color.White : _colors.TextPrimary;
        var background = primary ? _colors.Brand : _hover ? _colors.SurfaceHover : _colors.Surface;
        // The pressed state darkens whichever background was chosen, hover included, by a small
        // fixed fraction.
        if (_pressed) background = ControlPaint.Dark(background, .06f);
        e.Graphics.Clear(background);
        using var border = new Pen(primary ? _colors.Brand : _colors.Border);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

        // Icons are 28 px on primary buttons, otherwise 24 px, or 20 px when compact. With no
        // caption the icon is centred: Width 48 with a 24 px icon gives left = 12.
        int iconSize = primary ? 28 : Compact ? 20 : 24,
            inset = Compact ? 10 : 14,
            left = string.IsNullOrEmpty(Caption) ? (Width - iconSize) / 2 : inset;
        e.Graphics.DrawImage(PosIconProvider.Get(IconName, foreground, iconSize), left, (Height - iconSize) / 2, iconSize, iconSize);

        if (!string.IsNullOrEmpty(Caption))
        {
            using var strongFont = new Font("Segoe UI", primary ? Compact ? 11 : 12 : Compact ? 8.5f : 9.5f, primary ? FontStyle.Bold : FontStyle.Regular);
            using var muted = new Font("Segoe UI", Compact ? 8.5f : 9.5f);
            // The shortcut column is the measured text width plus 10 px, or zero when there is no
            // shortcut.
            int shortcutWidth = string.IsNullOrEmpty(Shortcut) ? 0 : TextRenderer.MeasureText(Shortcut, muted).Width + 10;
            int textLeft = left + iconSize + (Compact ? 8 : 11);
            // The caption box runs from after the icon to the shortcut column, less 6 px, and is
            // at least 1 px wide.
            var r = new Rectangle(textLeft, 3, Math.Max(1, Width - textLeft - shortcutWidth - 6), Height - 6);
            // The subtitle appears only from 57 px height. The caption then takes the upper half
            // plus 6 px and the subtitle the lower half: at Height 64 the caption box is 38 px
            // tall and the subtitle starts at y 34.
            if (!string.IsNullOrWhiteSpace(Subtitle) && Height >= 57)
            {
                r.Height = Height / 2 + 6;
                using var subtitle = new Font("Segoe UI", Compact ? 8 : 9);
                TextRenderer.DrawText(e.Graphics, Subtitle, subtitle, new Rectangle(textLeft, Height / 2 + 2, Width - textLeft - 5, Height / 2 - 6), foreground, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            }
            TextRenderer.DrawText(e.Graphics, Caption, strongFont, r, foreground, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            // The shortcut is centred in the right-hand column, 2 px from the edge, and is drawn
            // only when there is a caption.
            TextRenderer.DrawText(e.Graphics, Shortcut, muted, new Rectangle(Width - shortcutWidth - 2, 0, shortcutWidth, Height), primary ? Color.White : _colors.Brand, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        if (Focused)
        {
            // The focus frame is inset 3 px and is white on primary buttons so it stays visible on
            // the brand fill.
            using var focus = new Pen(primary ? Color.White : _colors.Brand);
            e.Graphics.DrawRectangle(focus, 3, 3, Width - 7, Height - 7);
        }
    }
    protected override void Dispose(bool disposing) { if (disposing) _hold.Dispose(); base.Dispose(disposing); }
}

/// <summary>
/// Search field with a painted magnifier and barcode icon around a docked text box, and a feedback
/// label docked below. Only a long press on the control's own surface raises LongPressed; presses
/// inside the text box go to the text box.
/// </summary>
internal sealed class PharmacySearchControl : UserControl, IPosThemeAware
{
    private new int DeviceDpi => ControlDpi.Of(this);
    internal event EventHandler? LongPressed;
    /// <summary>
    /// Kept as the text box's placeholder, which PharmacySearchTextBox paints in the theme colour.
    /// </summary>
    internal string TitleText { get => Input.PlaceholderText; set => Input.PlaceholderText = value; }
    /// <summary>
    /// Declared as TextBox but always a PharmacySearchTextBox; ApplyTheme depends on that when it
    /// casts.
    /// </summary>
    internal TextBox Input { get; } = new PharmacySearchTextBox
    {
        BorderStyle = BorderStyle.None,
        Font = new Font("Segoe UI", 13),
        Dock = DockStyle.Fill
    };
    internal Label FeedbackLabel { get; } = new() { Dock = DockStyle.Bottom, Height = 19, Font = new Font("Segoe UI", 8), AutoEllipsis = true };
    internal string ShortcutText { get; set; } = "F3";
    private PosThemeColors _colors = PosTheme.Light;
    private readonly System.Windows.Forms.Timer _hold = new() { Interval = 700 };
    internal PharmacySearchControl()
    {
        DoubleBuffered = true;
        // The 50 px left padding keeps text clear of the magnifier drawn between x 16 and 39; the
        // 54 px right padding clears the 30 px barcode icon drawn 43 px from the right edge.
        Padding = new Padding(50, 12, 54, 2);
        Controls.Add(Input); Controls.Add(FeedbackLabel);
        // Unlike the button, this timer starts whether or not anyone subscribes, and no click is
        // suppressed afterwards.
        _hold.Tick += (_, _) =>
        {
            _hold.Stop();
            LongPressed?.Invoke(this, EventArgs.Empty);
        };
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) _hold.Start(); };
        MouseUp += (_, _) => _hold.Stop();
        MouseLeave += (_, _) => _hold.Stop();
        // A click on the padding area moves focus into the text box.
        Click += (_, _) => Input.Focus();
    }
    internal void ApplyDensity(PosDensity density)
    {
        // The size is in points, which the display already scales for its DPI, so it takes no
        // DeviceDpi factor; 13 pt shows as 26 px at 144 dpi. The font replaced is the box's own and
        // is disposed once the new one is set.
        using (Input.Font) Input.Font = new Font("Segoe UI", density.Compact ? 11 : 13);
    }
    public void ApplyTheme(PosThemeColors colors, PosThemeRole role)
    {
        _colors = colors;
        BackColor = Input.BackColor = FeedbackLabel.BackColor = colors.Surface;
        Input.ForeColor = colors.TextPrimary;
        ((PharmacySearchTextBox)Input).PlaceholderColor = colors.TextMuted;
        FeedbackLabel.ForeColor = colors.TextSecondary;
        Input.BorderStyle = BorderStyle.None;
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var border = new Pen(_colors.Brand, 1.4f);
        // The brand border is drawn one pixel in from each edge.
        e.Graphics.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
        using var iconPen = new Pen(_colors.TextPrimary, 1.6f);
        // Magnifier: a 17 px circle at (16,15) with a handle from (30,30) to (39,39).
        e.Graphics.DrawEllipse(iconPen, 16, 15, 17, 17);
        e.Graphics.DrawLine(iconPen, 30, 30, 39, 39);
        // The barcode icon is 30 px and centred vertically.
        e.Graphics.DrawImage(PosIconProvider.Get("barcode", _colors.TextPrimary, 30), Width - 43, (Height - 30) / 2, 30, 30);
    }
    protected override void Dispose(bool disposing) { if (disposing) _hold.Dispose(); base.Dispose(disposing); }
}

/// <summary>
/// Text box that paints its own placeholder in PlaceholderColor after default message handling, so
/// the placeholder colour follows the theme.
/// </summary>
internal sealed class PharmacySearchTextBox : TextBox
{
    internal Color PlaceholderColor { get; set; } = SystemColors.GrayText;
    protected override void WndProc(ref Message message)
    {
        base.WndProc(ref message);
        // Draws after a normal paint (WM_PAINT, on the box itself) and after the two print
        // messages, only when their WParam carries a device-context handle, and only when the box
        // is empty and a placeholder is set; otherwise the default handling is all that runs.
        if (message.Msg is not (0xF or 0x317 or 0x318) || message.WParam == IntPtr.Zero && message.Msg != 0xF || TextLength != 0 || string.IsNullOrWhiteSpace(this.PlaceholderText)) return;
        using var graphics = message.Msg == 0xF ? CreateGraphics() : Graphics.FromHdc(message.WParam);
        TextRenderer.DrawText(graphics, this.PlaceholderText, Font, ClientRectangle, PlaceholderColor, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// Extra detail for one sale line, stored in the Description cell's Tag: a lot, whether the Rx
/// badge shows, and condition labels for the second line.
/// </summary>
internal sealed record PharmacyLineCaption(string Lot, bool RequiresPrescription, IReadOnlyList<string> Conditions);

/// <summary>
/// Read-only sales grid that paints its Description and amount columns itself, adds a brand accent
/// to the selected row and shows a prompt when it is empty.
/// </summary>
internal sealed class PharmacyProductGrid : DataGridView, IPosThemeAware
{
    private new int DeviceDpi => ControlDpi.Of(this);
    /// <summary>
    /// Row density can differ from header density; the fonts in the custom cell painting follow
    /// this flag.
    /// </summary>
    private bool _compactRows;
    /// <summary>
    /// Scales a 96-dpi design size to the current DPI with banker's rounding: 7 at 144 dpi is 10.5,
    /// which rounds to 10.
    /// </summary>
    private int Pixels(int value) => (int)Math.Round(value * DeviceDpi / 96f);
    private PosThemeColors _colors = PosTheme.Light;
    internal PharmacyProductGrid()
    {
        DoubleBuffered = true;
    }
    internal void ConfigureSalesGrid()
    {
        Dock = DockStyle.Fill; ReadOnly = true;
        AllowUserToAddRows = AllowUserToDeleteRows = AllowUserToResizeRows = false;
        RowHeadersVisible = false; SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        MultiSelect = false; EnableHeadersVisualStyles = false; BorderStyle = BorderStyle.FixedSingle;
        CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // Each entry is the column name, header text and fill weight; the weights sum to 102, so
        // each column gets weight/102 of the width.
        var columns = new[]
        {
            ("Number", "", 3f), ("Description", "Produto", 31f), ("Presentation", "Dosagem / Apresentação", 17f),
            ("Quantity", "Qtd.", 7f), ("UnitPrice", "Preço unitário", 12f),
            ("Participation", "Comparticipação", 12f), ("Discount", "Desconto", 9f), ("LineTotal", "Total", 11f)
        };
        foreach (var (name, header, weight) in columns)
            Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = header, FillWeight = weight, SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = { Alignment = name is "Number" or "Quantity" ? DataGridViewContentAlignment.MiddleCenter : name is "Description" or "Presentation" ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight }
            });
        // Starts with the 1366×768 density so row heights and fonts are set before any caller
        // applies its own density.
        ApplyDensity(PosDensity.For(new Size(1366, 768)));
    }
    internal void ApplyDensity(PosDensity density, bool? compactRows = null)
    {
        // compactRows overrides the screen density for rows only; the header height and cell font
        // still follow density.Compact.
        _compactRows = compactRows ?? density.Compact;
        RowTemplate.Height = Pixels(_compactRows ? 64 : 82);
        ColumnHeadersHeight = Pixels(density.Compact ? 39 : 48);
        // Existing rows are resized explicitly because RowTemplate affects only rows added later.
        foreach (DataGridViewRow row in Rows) row.Height = RowTemplate.Height;
        // The fonts replaced are disposed once their successors are set, except the grid's own
        // inherited font, which the styles start with and others still use.
        var cellFont = DefaultCellStyle.Font; var headerFont = ColumnHeadersDefaultCellStyle.Font;
        DefaultCellStyle.Font = new Font("Segoe UI", density.Compact ? 10 : 12);
        DefaultCellStyle.Padding = new Padding(Pixels(7), 0, Pixels(7), 0);
        DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", density.Compact ? 8.5f : 10);
        foreach (var replaced in new[] { cellFont, headerFont }) if (replaced is not null && !ReferenceEquals(replaced, Font)) replaced.Dispose();
        ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // Headers are centred except Description, which matches its left-aligned cells; this
        // throws if ConfigureSalesGrid has not created that column.
        Columns["Description"]!.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
    }
    public void ApplyTheme(PosThemeColors colors, PosThemeRole role)
    {
        _colors = colors;
        BackgroundColor = colors.Surface;
        GridColor = colors.Border;
        DefaultCellStyle.BackColor = colors.Surface;
        DefaultCellStyle.ForeColor = colors.TextPrimary;
        DefaultCellStyle.SelectionBackColor = colors.SelectedRow;
        DefaultCellStyle.SelectionForeColor = colors.TextPrimary;
        ColumnHeadersDefaultCellStyle.BackColor = colors.GridHeader;
        ColumnHeadersDefaultCellStyle.ForeColor = colors.TextPrimary;
        ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        Invalidate();
    }
    protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
    {
        // Header cells and the row-header column keep the default painting.
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            base.OnCellPainting(e);
            return;
        }
        if (Columns[e.ColumnIndex].Name == "Description")
        {
            // Paints background, border and selection only; the text and the Rx badge are drawn by
            // hand below, and focus is never drawn.
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
            var detail = Rows[e.RowIndex].Cells[e.ColumnIndex].Tag as PharmacyLineCaption;
            bool compact = _compactRows;
            using var productFont = new Font("Segoe UI", compact ? 10f : 12f, FontStyle.Bold);
            using var detailFont = new Font("Segoe UI", compact ? 8f : 9f);
            int firstLineY = e.CellBounds.Top + Pixels(10);
            int textWidth = e.CellBounds.Width - Pixels(12);
            // Reserves 27 px on the right for the Rx badge only when the Tag says a prescription
            // is needed.
            int badgeWidth = detail?.RequiresPrescription == true ? Pixels(27) : 0;
            TextRenderer.DrawText(e.Graphics, Convert.ToString(e.FormattedValue), productFont,
                new Rectangle(e.CellBounds.Left + Pixels(6), firstLineY, Math.Max(1, textWidth - badgeWidth), Pixels(25)),
                _colors.TextPrimary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            if (badgeWidth > 0)
            {
                TextRenderer.DrawText(e.Graphics, "Rx", productFont,
                    new Rectangle(e.CellBounds.Right - Pixels(28), firstLineY, Pixels(25), Pixels(25)),
                    _colors.Brand, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            }
            // The lot and the conditions, themselves joined by " · ", are joined with a wider
            // separator and blanks are skipped. Lot "L1" with conditions A and B gives "L1  ·  A ·
            // B"; a missing Tag gives an empty line, so nothing is drawn.
            string secondLine = string.Join("  ·  ", new[] { detail?.Lot, detail is null ? "" : string.Join(" · ", detail.Conditions) }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (secondLine.Length > 0)
            {
                TextRenderer.DrawText(e.Graphics, secondLine, detailFont,
                    new Rectangle(e.CellBounds.Left + Pixels(6), firstLineY + Pixels(28), Math.Max(1, textWidth), Pixels(18)),
                    _colors.TextSecondary, TextFormatFlags.Left | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            }
            e.Handled = true;
            return;
        }
        // Amounts and quantity are redrawn in bold; Participation turns the positive colour unless
        // it shows the em-dash placeholder.
        if (Columns[e.ColumnIndex].Name is "Participation" or "UnitPrice" or "LineTotal" or "Quantity")
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
            string value = Convert.ToString(e.FormattedValue) ?? "";
            using var font = new Font("Segoe UI", _compactRows ? 10f : 12f, FontStyle.Bold);
            var color = Columns[e.ColumnIndex].Name == "Participation" && value != "—" ? _colors.Positive : _colors.TextPrimary;
            var alignment = Columns[e.ColumnIndex].Name == "Quantity" ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Right;
            TextRenderer.DrawText(e.Graphics, value, font, Rectangle.Inflate(e.CellBounds, -Pixels(7), -Pixels(3)), color, alignment | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            e.Handled = true;
            return;
        }
        // All other cells keep the default painting, minus the focus rectangle.
        e.Paint(e.CellBounds, e.PaintParts & ~DataGridViewPaintParts.Focus);
        e.Handled = true;
    }
    protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
    {
        base.OnRowPostPaint(e);
        // A 4 px brand bar on the left edge marks the selected row.
        if (!Rows[e.RowIndex].Selected) return;
        using var accent = new SolidBrush(_colors.Brand);
        e.Graphics.FillRectangle(accent, e.RowBounds.Left, e.RowBounds.Top, Pixels(4), e.RowBounds.Height);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The prompt is drawn only when there are no rows.
        if (Rows.Count > 0) return;
        // The prompt sits 34 px above the centre of the area below the headers, but never closer
        // than 20 px to them. Height 600 with 48 px headers at 96 dpi gives max(68, 324-34) = 290.
        int top = Math.Max(ColumnHeadersHeight + Pixels(20), (Height + ColumnHeadersHeight) / 2 - Pixels(34));
        using var title = new Font("Segoe UI", 15, FontStyle.Bold);
        using var note = new Font("Segoe UI", 10);
        TextRenderer.DrawText(e.Graphics, "Atendimento pronto", title, new Rectangle(Pixels(16), top, Math.Max(1, Width - Pixels(32)), Pixels(32)), _colors.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // The note starts 37 px below the title and wraps within a 30 px box.
        TextRenderer.DrawText(e.Graphics, "Pesquise um medicamento ou leia um código de barras para começar.", note, new Rectangle(Pixels(16), top + Pixels(37), Math.Max(1, Width - Pixels(32)), Pixels(30)), _colors.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }
}
