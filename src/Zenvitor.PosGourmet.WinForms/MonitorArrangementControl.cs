/*
 * Draws every attached screen scaled to fit the control and lets a click pick one. Each paint
 * rebuilds the map from device name to drawn rectangle, and clicks hit-test against that map, so
 * selection works only after the control has painted at least once. Choosing a screen sets
 * SelectedDeviceName, which repaints the highlight, then raises SelectedScreenChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class MonitorArrangementControl : Control
{
    /// <summary>
    /// Keys compare case-insensitively, like the comparison used to pick the highlighted screen.
    /// </summary>
    private readonly Dictionary<string, RectangleF> _displayRectangles = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedDeviceName = string.Empty;

    public MonitorArrangementControl()
    {
        DoubleBuffered = true;
        BackColor = Theme.Input;
        ForeColor = Theme.Text;
        MinimumSize = new Size(420, 220);
        Cursor = Cursors.Hand;
    }

    public event EventHandler? SelectedScreenChanged;

    public string SelectedDeviceName
    {
        get => _selectedDeviceName;
        set
        {
            // Null becomes empty, which matches no screen, so nothing is highlighted.
            _selectedDeviceName = value ?? string.Empty;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        _displayRectangles.Clear();

        var screens = Screen.AllScreens;
        if (screens.Length == 0)
            return;

        // Union of all screen bounds; its origin can be negative when a monitor sits left of or
        // above the primary.
        var virtualBounds = screens.Select(x => x.Bounds).Aggregate(Rectangle.Union);
        var drawable = new RectangleF(24, 24, Math.Max(1, ClientSize.Width - 48), Math.Max(1, ClientSize.Height - 48));
        // One scale for both axes keeps proportions: a 3840×1080 desktop in a 420×220 area gives
        // min(0.109, 0.204) = 0.109, so the width fills and the 118-pixel-high layout is centred
        // vertically.
        var scale = Math.Min(drawable.Width / Math.Max(1, virtualBounds.Width), drawable.Height / Math.Max(1, virtualBounds.Height));
        var virtualWidth = virtualBounds.Width * scale;
        var virtualHeight = virtualBounds.Height * scale;
        var offsetX = drawable.X + ((drawable.Width - virtualWidth) / 2f);
        var offsetY = drawable.Y + ((drawable.Height - virtualHeight) / 2f);

        using var border = new Pen(Theme.Muted, 2);
        for (var index = 0; index < screens.Length; index++)
        {
            var screen = screens[index];
            // Subtracting the union origin puts the leftmost and topmost screen edges at the
            // offsets.
            var rect = new RectangleF(
                offsetX + ((screen.Bounds.X - virtualBounds.X) * scale),
                offsetY + ((screen.Bounds.Y - virtualBounds.Y) * scale),
                screen.Bounds.Width * scale,
                screen.Bounds.Height * scale);
            _displayRectangles[screen.DeviceName] = rect;
            var selected = screen.DeviceName.Equals(SelectedDeviceName, StringComparison.OrdinalIgnoreCase);
            using var fill = new SolidBrush(selected ? Theme.Blue : Theme.Surface);
            using var pen = new Pen(selected ? Theme.Orange : Theme.Muted, selected ? 4 : 2);
            e.Graphics.FillRectangle(fill, rect);
            e.Graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);

            // The number is the screen's 1-based position in the AllScreens order.
            var label = $"{index + 1}\n{screen.Bounds.Width} × {screen.Bounds.Height}{(screen.Primary ? "\nPRINCIPAL" : string.Empty)}";
            using var font = new Font("Segoe UI Semibold", selected ? 12 : 10);
            TextRenderer.DrawText(e.Graphics, label, font, Rectangle.Round(rect), selected ? Color.White : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // With no hit, FirstOrDefault yields a default pair whose Key is null, which the check
        // below rejects.
        var selected = _displayRectangles.FirstOrDefault(x => x.Value.Contains(e.Location));
        if (string.IsNullOrWhiteSpace(selected.Key))
            return;

        SelectedDeviceName = selected.Key;
        // Raised even when the already selected screen is clicked again.
        SelectedScreenChanged?.Invoke(this, EventArgs.Empty);
    }
}
