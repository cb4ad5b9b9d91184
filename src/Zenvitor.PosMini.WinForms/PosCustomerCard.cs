/*
 * Paints a customer header entirely by hand: a border, a customer icon, one secondary line with
 * the tax number and optional extra text, and the customer name below it. ApplyTheme stores the
 * colours and role that OnPaint reads, and the layout switches to a compact variant whenever the
 * control is under 100 pixels tall.
 */
using Zenvitor.PosMini.WinForms;

namespace Zenvitor.PosMini.WinForms;

/// <summary>
/// Compact, high-contrast customer/NIF header.
/// </summary>
internal sealed class PosCustomerCard : UserControl, IPosThemeAware
{
    private static readonly Font TitleFont = new("Segoe UI Semibold", 9.5f);
    private static readonly Font NameFont = new("Segoe UI Semibold", 12.5f);
    private static readonly Font CompactNameFont = new("Segoe UI Semibold", 10f);
    private static readonly Font NifFont = new("Segoe UI", 10.5f);
    private static readonly Font CompactNifFont = new("Segoe UI", 9f);
    private PosThemeRole _role;
    private PosThemeColors _colors = PosTheme.Light;

    /// <summary>
    /// Setting these properties does not repaint by itself; new text shows on the next paint, such
    /// as after ApplyTheme or an Invalidate call.
    /// </summary>
    internal string CustomerName { get; set; } = "CONSUMIDOR FINAL";
    internal string TaxId { get; set; } = "999999999";
    internal string Supplementary { get; set; } = string.Empty;

    internal PosCustomerCard()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public void ApplyTheme(PosThemeColors colors, PosThemeRole role)
    {
        _colors = colors;
        _role = role;
        BackColor = colors.Surface;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var background = new SolidBrush(_colors.Surface);
        e.Graphics.FillRectangle(background, ClientRectangle);
        // The Danger role is the only one that changes the look here, swapping the border to the
        // danger colour.
        using var border = new Pen(_role == PosThemeRole.Danger ? _colors.Danger : _colors.Border);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        var iconSize = Height < 100 ? 26 : 34;
        e.Graphics.DrawImage(PosIconProvider.Get("customer", _colors.TextSecondary, iconSize), 18, (Height - iconSize) / 2, iconSize, iconSize);
        // Text starts after the icon plus two gaps: at height 80 the icon is 26, so left is 18 +
        // 26 + 14 = 58 and the icon sits at y = (80 - 26) / 2 = 27, while the name box starts at y
        // 20 and is 80 - 23 = 57 tall.
        var left = 18 + iconSize + 14;
        var compact = Height < 100;
        // The extra segment is appended only when Supplementary has non-blank text.
        var nif = "CLIENTE  ·  NIF " + TaxId + (string.IsNullOrWhiteSpace(Supplementary) ? string.Empty : "  ·  " + Supplementary);
        TextRenderer.DrawText(e.Graphics, nif, TitleFont, new Rectangle(left, compact ? 3 : 8, Width - left - 12, compact ? 15 : 18), _colors.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.Left | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(e.Graphics, CustomerName, compact ? CompactNameFont : NameFont, new Rectangle(left, compact ? 20 : 31, Width - left - 16, Height - (compact ? 23 : 38)), _colors.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }
}
