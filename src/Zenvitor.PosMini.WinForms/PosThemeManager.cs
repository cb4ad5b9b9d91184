/*
 * Keeps the saved theme mode, applies the matching palette to Windows Forms controls and switches
 * between light and dark. Screens register controls with a role; that styles them at once, and the
 * role is remembered for later passes. Toggle flips the mode in the shared settings, saves it,
 * then restyles the whole tree from a root. Each pass styles a control by type, lets theme-aware
 * controls style themselves, sets Form and Panel backgrounds, and applies the role's colours last.
 * Grids stop after their own styling.
 */
using Zenvitor.PosMini.Core;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.PosMini.WinForms;

/// <summary>Aplica o tema no contentor e nos comandos criados em ecrãs futuros.</summary>
internal sealed class PosThemeManager
{
    private readonly MiniSettings _settings;
    private readonly IMiniSettingsStore _store;
    /// <summary>
    /// Later calls replace a control's role instead of throwing. A control leaves the map when it
    /// is disposed, so closed screens are not kept alive.
    /// </summary>
    private readonly Dictionary<Control, PosThemeRole> _roles = new();

    internal PosThemeManager(MiniSettings settings, IMiniSettingsStore store)
    {
        _settings = settings;
        _store = store;
    }

    /// <summary>
    /// Read from the shared settings on every access, so each pass and each toggle label reflects
    /// the current stored mode.
    /// </summary>
    internal PosThemeMode Mode => _settings.ThemeMode;
    internal PosThemeColors Colors => PosTheme.For(Mode);
    internal string ToggleIconName => Mode == PosThemeMode.Dark ? "sun" : "moon";
    internal string ToggleDescription => Mode == PosThemeMode.Dark ? "Activar tema claro" : "Activar tema escuro";

    internal void Register(Control control, PosThemeRole role)
    {
        if (!_roles.ContainsKey(control)) control.Disposed += (_, _) => _roles.Remove(control);
        _roles[control] = role;
        ApplyControl(control);
    }

    internal void Toggle(Control root)
    {
        // The mode is changed before saving so the store writes the new value. If saving throws,
        // the old mode is restored and the exception rethrown, leaving settings and screen
        // unchanged. The tree is restyled only after a successful save.
        var original = Mode;
        _settings.ThemeMode = original == PosThemeMode.Dark ? PosThemeMode.Light : PosThemeMode.Dark;
        try { _store.Save(_settings); }
        catch
        {
            _settings.ThemeMode = original;
            throw;
        }
        Apply(root);
    }

    /// <summary>Reaplica o tema a toda a árvore de comandos com o layout suspenso.</summary>
    internal void Apply(Control root)
    {
        // Suspending layout batches the many property changes, including border styles, into one
        // layout on resume. Invalidate then repaints the children with their new colours.
        root.SuspendLayout();
        ApplyTree(root);
        root.ResumeLayout(performLayout: true);
        root.Invalidate(invalidateChildren: true);
    }

    private void ApplyTree(Control control)
    {
        ApplyControl(control);
        // Explicit layout roots own their subtree and recursion would overwrite dynamic row state.
        if (control is IPosThemeAware)
            return;

        foreach (Control child in control.Controls)
            ApplyTree(child);
    }

    private void ApplyControl(Control control)
    {
        var colors = Colors;
        // Unregistered controls get default(PosThemeRole), so they take type styling plus
        // whichever switch branch matches that default value.
        var role = _roles.GetValueOrDefault(control);

        if (control is ToolStrip toolStrip)
        {
            toolStrip.BackColor = colors.Surface;
            toolStrip.ForeColor = colors.TextPrimary;
            // Items are coloured only during a pass, so items added to the strip later keep their
            // own colours until the next Apply.
            foreach (ToolStripItem item in toolStrip.Items)
            {
                item.BackColor = colors.Surface;
                item.ForeColor = colors.TextPrimary;
            }
        }
        else if (control is DataGridView grid)
        {
            // Grids return here, so neither the Form/Panel background nor any role is applied to
            // them. A theme-aware grid gets its ApplyTheme call here instead.
            ApplyGrid(grid, colors);
            if (control is IPosThemeAware themedGrid)
                themedGrid.ApplyTheme(colors, role);
            return;
        }
        else if (control is TextBoxBase textBox)
        {
            textBox.BackColor = colors.Surface;
            textBox.ForeColor = colors.TextPrimary;
            textBox.BorderStyle = BorderStyle.FixedSingle;
        }
        else if (control is ComboBox comboBox)
        {
            comboBox.BackColor = colors.Surface;
            comboBox.ForeColor = colors.TextPrimary;
        }
        else if (control is Button button)
        {
            // FlatAppearance colours only take effect with the flat style, and
            // UseVisualStyleBackColor must be off for BackColor to show. The colours themselves
            // are set by SetButton in the role switch.
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.FlatAppearance.BorderSize = 1;
            button.Cursor = Cursors.Hand;
        }
        else if (control is Label label)
        {
            label.BackColor = Color.Transparent;
            label.ForeColor = colors.TextPrimary;
        }

        if (control is IPosThemeAware themed)
            themed.ApplyTheme(colors, role);

        // Runs after ApplyTheme, so a theme-aware Form or Panel ends on the Background colour
        // unless its role sets another below.
        if (control is Form or Panel)
            control.BackColor = colors.Background;

        // The role comes last, so its colours override those chosen by control type above.
        switch (role)
        {
            case PosThemeRole.Background:
                control.BackColor = colors.Background;
                control.ForeColor = colors.TextPrimary;
                break;
            case PosThemeRole.BackgroundAlt:
                control.BackColor = colors.BackgroundAlt;
                control.ForeColor = colors.TextPrimary;
                break;
            case PosThemeRole.Surface:
                control.BackColor = colors.Surface;
                control.ForeColor = colors.TextPrimary;
                SetButton(control, colors.Surface, colors.TextPrimary, colors.Border);
                break;
            case PosThemeRole.SurfaceHover:
                control.BackColor = colors.SurfaceHover;
                control.ForeColor = colors.TextPrimary;
                SetButton(control, colors.SurfaceHover, colors.TextPrimary, colors.Border);
                break;
            case PosThemeRole.Header:
                control.BackColor = colors.Header;
                control.ForeColor = colors.TextPrimary;
                SetButton(control, colors.Header, colors.TextPrimary, colors.Border);
                break;
            case PosThemeRole.Brand:
                control.BackColor = Color.Transparent;
                control.ForeColor = colors.Brand;
                break;
            case PosThemeRole.PrimaryAction:
                // Primary actions use white text on the brand colour in both modes.
                SetButton(control, colors.Brand, Color.White, colors.Brand);
                break;
            case PosThemeRole.SecondaryText:
                control.ForeColor = colors.TextSecondary;
                break;
            case PosThemeRole.MutedText:
                control.ForeColor = colors.TextMuted;
                break;
            case PosThemeRole.Positive:
                control.ForeColor = colors.Positive;
                SetButton(control, colors.Surface, colors.Positive, colors.Border);
                break;
            case PosThemeRole.Danger:
                control.ForeColor = colors.Danger;
                SetButton(control, colors.Surface, colors.Danger, colors.Border);
                break;
            case PosThemeRole.Warning:
                control.ForeColor = colors.Warning;
                SetButton(control, colors.Surface, colors.Warning, colors.Border);
                break;
            case PosThemeRole.Total:
                control.ForeColor = colors.BrandText;
                break;
            case PosThemeRole.Transparent:
                control.BackColor = Color.Transparent;
                control.ForeColor = colors.TextPrimary;
                break;
            default:
                // Buttons without a role still get surface colours and hover handling from the
                // current palette.
                if (control is Button) SetButton(control, colors.Surface, colors.TextPrimary, colors.Border);
                break;
        }
    }

    private static void SetButton(Control control, Color back, Color fore, Color border)
    {
        // Roles call this for any control. Non-buttons return here and keep only the BackColor and
        // ForeColor already set.
        if (control is not Button button) return;
        button.BackColor = back;
        button.ForeColor = fore;
        button.FlatAppearance.BorderColor = border;
        // Brand-coloured buttons hover at a lighter shade of themselves. Any other back colour
        // selects a palette's SurfaceHover by its red channel alone, below 80 counting as dark.
        // For example, R = 40 takes the dark palette's hover colour and R = 240 the light one's.
        button.FlatAppearance.MouseOverBackColor = back == PosTheme.Light.Brand || back == PosTheme.Dark.Brand
            ? ControlPaint.Light(back, 0.08f)
            : PosTheme.For(back.R < 80 ? PosThemeMode.Dark : PosThemeMode.Light).SurfaceHover;
        // The pressed state is a slightly darker shade of the resting colour: 6 % off each channel
        // (ControlPaint.Dark starts at the much darker ControlDark shade).
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(back.A, (int)(back.R * 0.94f), (int)(back.G * 0.94f), (int)(back.B * 0.94f));
    }

    private static void ApplyGrid(DataGridView grid, PosThemeColors colors)
    {
        // With header visual styles on, the system theme ignores the header colours set below.
        grid.EnableHeadersVisualStyles = false;
        grid.BackgroundColor = colors.Surface;
        grid.GridColor = colors.Border;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        grid.ColumnHeadersDefaultCellStyle.BackColor = colors.GridHeader;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = colors.TextPrimary;
        // Header selection colours equal the normal ones, so headers keep their colour when a
        // column is selected.
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = colors.GridHeader;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = colors.TextPrimary;
        grid.DefaultCellStyle.BackColor = colors.Surface;
        grid.DefaultCellStyle.ForeColor = colors.TextPrimary;
        grid.DefaultCellStyle.SelectionBackColor = colors.SelectedRow;
        grid.DefaultCellStyle.SelectionForeColor = colors.TextPrimary;
        grid.AlternatingRowsDefaultCellStyle.BackColor = colors.GridAlternate;
        grid.AlternatingRowsDefaultCellStyle.ForeColor = colors.TextPrimary;
    }
}
