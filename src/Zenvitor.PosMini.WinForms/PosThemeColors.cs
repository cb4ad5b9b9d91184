/*
 * Holds one theme's palette as an immutable record of named colours, which themed controls read
 * when they paint.
 */
namespace Zenvitor.PosMini.WinForms;

public sealed record PosThemeColors(
    Color Background,
    Color BackgroundAlt,
    Color Surface,
    Color SurfaceHover,
    Color Header,
    Color ButtonSurface,
    Color Border,
    Color GridHeader,
    Color GridAlternate,
    Color TextPrimary,
    Color TextSecondary,
    Color TextMuted,
    Color Brand,
    Color SelectedRow,
    Color BrandText,
    Color Positive,
    Color Danger,
    Color Warning);
