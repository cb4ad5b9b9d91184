/*
 * Shows a caption above a value label supplied by the caller, inside a bordered card, with the
 * Total role marked by a brand-coloured strip along the top and brand-coloured value text.
 * ApplyTheme stores the colours that OnPaint needs, and ApplyDensity shrinks padding, caption
 * height and fonts for compact screens.
 */
using Zenvitor.PosMini.WinForms;

namespace Zenvitor.PosMini.WinForms;

/// <summary>Read-only deterministic summary card with a stable label/value hierarchy.</summary>
internal sealed class PosSummaryCard : UserControl, IPosThemeAware
{
    private readonly Label _caption;
    private PosThemeRole _role;
    private Color _border;
    private Color _brand;

    internal Label ValueLabel { get; }

    internal PosSummaryCard(string caption, Label value)
    {
        Padding = new Padding(16, 13, 14, 10);
        _caption = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            Text = caption,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10.5f),
            Margin = Padding.Empty
        };
        // The value label comes from the caller and is reparented here, and its dock, alignment
        // and padding are overwritten.
        ValueLabel = value;
        ValueLabel.Dock = DockStyle.Fill;
        ValueLabel.TextAlign = ContentAlignment.TopLeft;
        ValueLabel.Padding = new Padding(0, 4, 0, 0);
        // Adding the Fill label before the Top caption lets the caption claim its strip first, so
        // the value only fills the space left below it.
        Controls.Add(ValueLabel);
        Controls.Add(_caption);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    internal void ApplyDensity(PosDensity density)
    {
        Padding = new Padding(density.Compact ? 11 : 16, density.Compact ? 8 : 13, 10, density.Compact ? 6 : 10);
        _caption.Height = density.Compact ? 22 : 28;
        _caption.Font = new Font("Segoe UI", density.Compact ? 9f : 10.5f);
        ValueLabel.Padding = new Padding(0, density.Compact ? 1 : 4, 0, 0);
    }

    public void ApplyTheme(PosThemeColors colors, PosThemeRole role)
    {
        _role = role;
        _brand = colors.Brand;
        BackColor = colors.Surface;
        // Both labels are transparent so the card's surface shows through them.
        _caption.BackColor = ValueLabel.BackColor = Color.Transparent;
        _caption.ForeColor = colors.TextSecondary;
        ValueLabel.ForeColor = role == PosThemeRole.Total ? colors.BrandText : colors.TextPrimary;
        _border = colors.Border;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(_border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        // Only the Total role gets the 4-pixel brand strip, drawn over the top border line.
        if (_role != PosThemeRole.Total)
        {
            return;
        }

        using var accent = new SolidBrush(_brand);
        e.Graphics.FillRectangle(accent, 0, 0, Width, 4);
    }
}
