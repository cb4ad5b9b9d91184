/*
 * Draws a read-only sales grid that shows one selected row at a time. ConfigureSalesGrid builds
 * the named columns, and ApplyDensity later changes row heights and fonts. Painting is split
 * across three overrides. OnCellPainting draws body cells without a focus rectangle and hand-draws
 * the Description cell with badges taken from the cell's Tag. OnRowPostPaint marks the selected
 * row. OnPaint stripes the empty space below the last displayed row. All three read _colors, which
 * ApplyTheme replaces before forcing a repaint. ApplyDensity indexes the Quantity and LineTotal
 * columns by name, so ConfigureSalesGrid must run before it.
 */
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.WinForms;

internal sealed class PosDataGridView : DataGridView, IPosThemeAware
{
    /// <summary>
    /// Shared by every instance, and used both to measure badge widths and to draw badge text, so
    /// the measured and drawn sizes match.
    /// </summary>
    private static readonly Font BadgeFont = new("Segoe UI Semibold", 8.5F);

    /// <summary>
    /// Every paint override reads this field; until ApplyTheme is called, the Light palette is
    /// used.
    /// </summary>
    private PosThemeColors _colors = PosTheme.Light;

    internal PosDataGridView()
    {
        // Buffering matters because OnPaint draws stripes on top of the base grid after it has
        // painted, which would otherwise flicker.
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }

    internal void ConfigureSalesGrid()
    {
        Dock = DockStyle.Fill;
        BorderStyle = BorderStyle.FixedSingle;
        CellBorderStyle = DataGridViewCellBorderStyle.Single;
        AllowUserToAddRows = false;
        AllowUserToDeleteRows = false;
        AllowUserToResizeRows = false;
        ReadOnly = true;
        RowHeadersVisible = false;
        SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        MultiSelect = false;
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        RowTemplate.Height = PosLayout.GridRowHeight;
        ColumnHeadersHeight = PosLayout.GridHeaderHeight;
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 11.5F);
        DefaultCellStyle.Font = new Font("Segoe UI", 12F);
        DefaultCellStyle.Padding = new Padding(16, 0, 16, 0);
        // Clearing first means a repeated call rebuilds the eight columns instead of adding
        // duplicates.
        Columns.Clear();
        // In Fill mode the widths follow the share of the weight total 115, so Description gets
        // 47/115, about 41% of the width; later code finds columns by these Name values.
        Columns.Add(new DataGridViewTextBoxColumn { Name = "Number", HeaderText = "#", FillWeight = 5, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "Descrição", FillWeight = 47 });
        Columns.Add(new DataGridViewTextBoxColumn { Name = "Quantity", HeaderText = "Qtd.", FillWeight = 10, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 12F) } });
        Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "Unid.", FillWeight = 8, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        Columns.Add(new DataGridViewTextBoxColumn { Name = "UnitPrice", HeaderText = "Preço unit.", FillWeight = 13, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        Columns.Add(new DataGridViewTextBoxColumn { Name = "Discount", HeaderText = "Desc.", FillWeight = 10, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        Columns.Add(new DataGridViewTextBoxColumn { Name = "Vat", HeaderText = "IVA", FillWeight = 8, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        Columns.Add(new DataGridViewTextBoxColumn { Name = "LineTotal", HeaderText = "Total", FillWeight = 14, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Font = new Font("Segoe UI Semibold", 12F) } });
    }

    internal void ApplyDensity(PosDensity density)
    {
        // RowTemplate only shapes rows added later, so the loop below resizes rows that already
        // exist.
        RowTemplate.Height = density.GridRowHeight;
        ColumnHeadersHeight = density.GridHeaderHeight;
        foreach (DataGridViewRow row in Rows)
        {
            row.Height = density.GridRowHeight;
        }

        // The fonts replaced here were made by this grid, so each is disposed once its successor is
        // set.
        using (DefaultCellStyle.Font) DefaultCellStyle.Font = new Font("Segoe UI", density.Compact ? 10.5F : 12F);
        DefaultCellStyle.Padding = new Padding(density.Compact ? 12 : 16, 0, density.Compact ? 12 : 16, 0);
        using (ColumnHeadersDefaultCellStyle.Font) ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", density.Compact ? 10F : 11.5F);
        using (Columns["Quantity"].DefaultCellStyle.Font) Columns["Quantity"].DefaultCellStyle.Font = new Font("Segoe UI Semibold", density.Compact ? 10.5F : 12F);
        using (Columns["LineTotal"].DefaultCellStyle.Font) Columns["LineTotal"].DefaultCellStyle.Font = new Font("Segoe UI Semibold", density.Compact ? 10.5F : 12F);
    }

    public void ApplyTheme(PosThemeColors colors, PosThemeRole role)
    {
        _colors = colors;
        Invalidate();
    }

    protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
    {
        // Header cells have RowIndex -1 and keep the default painting.
        if (e.RowIndex < 0)
        {
            base.OnCellPainting(e);
            return;
        }

        if (Columns[e.ColumnIndex].Name != "Description")
        {
            // Every other body cell is painted normally except for the focus rectangle.
            e.Paint(e.CellBounds, e.PaintParts & ~DataGridViewPaintParts.Focus);
            e.Handled = true;
            return;
        }

        // Only the backdrop is painted here; the text and badges are drawn by hand below, and
        // setting Handled stops the grid from drawing the value again.
        e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
        // A Tag that is null or not a string list yields no badges.
        var labels = Rows[e.RowIndex].Cells[e.ColumnIndex].Tag as IReadOnlyList<string> ?? Array.Empty<string>();

        var right = e.CellBounds.Right - 8;
        // Badges are placed from right to left, so walking the list backwards keeps them in list
        // order on screen. For example, with a cell Right of 500, a label measuring 40 gets width
        // 54 and spans 438–492. The next badge then ends at 432.
        foreach (var label in labels.Reverse())
        {
            var width = TextRenderer.MeasureText(label, BadgeFont).Width + 14;
            // In a 60-px row the badge is 24 high and starts 18 px below the cell top.
            var height = Math.Min(24, e.CellBounds.Height - 12);
            var bounds = new Rectangle(right - width, e.CellBounds.Top + ((e.CellBounds.Height - height) / 2), width, height);
            using var brush = new SolidBrush(ControlPaint.Dark(_colors.Brand, 0.12F));
            using var path = RoundedRectangle(bounds, 4);
            e.Graphics.FillPath(brush, path);
            TextRenderer.DrawText(e.Graphics, label, BadgeFont, bounds, Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            right = bounds.Left - 6;
        }

        // The text stops 4 px short of the leftmost badge and is never narrower than 8 px. For
        // example, with Left 100 and right 432, it spans 112–428; EndEllipsis truncates longer
        // descriptions.
        var textBounds = new Rectangle(e.CellBounds.Left + 12, e.CellBounds.Top + 2, Math.Max(8, right - e.CellBounds.Left - 16), e.CellBounds.Height - 4);
        TextRenderer.DrawText(
            e.Graphics,
            Convert.ToString(e.FormattedValue) ?? string.Empty,
            e.CellStyle.Font ?? Font,
            textBounds,
            // A selected row takes the selection's text colour, as the other cells do.
            (e.State & DataGridViewElementStates.Selected) != 0 ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        e.Handled = true;
    }

    protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
    {
        base.OnRowPostPaint(e);
        if (!Rows[e.RowIndex].Selected)
        {
            return;
        }

        using var brush = new SolidBrush(_colors.Brand);
        // A 4-px bar in the brand colour is drawn on the left edge of the selected row only.
        e.Graphics.FillRectangle(brush, e.RowBounds.Left, e.RowBounds.Top, 4, e.RowBounds.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        // Starting at the header height makes an empty grid stripe everything below the header.
        var rowsBottom = ColumnHeadersHeight;
        foreach (DataGridViewRow row in Rows)
        {
            // Only rows on screen count, so rows scrolled out of view do not push the stripes
            // down.
            if (row.Displayed)
            {
                var bounds = GetRowDisplayRectangle(row.Index, false);
                rowsBottom = Math.Max(rowsBottom, bounds.Bottom);
            }
        }

        // The stripes stop short of the vertical scrollbar when it is shown.
        var width = ClientSize.Width - (VerticalScrollBar.Visible ? SystemInformation.VerticalScrollBarWidth : 0);
        // Stripes stay at least 54 px tall even when compact rows are shorter.
        var rowHeight = Math.Max(54, RowTemplate.Height);
        for (var y = rowsBottom; y < ClientSize.Height; y += rowHeight)
        {
            // The stripe index decides the colour: with rowHeight 60, the band at rowsBottom is
            // Surface, the one at +60 is GridAlternate, and so on.
            using var brush = new SolidBrush((((y - rowsBottom) / rowHeight) % 2) == 0 ? _colors.Surface : _colors.GridAlternate);
            // The last band is clipped to the client height.
            e.Graphics.FillRectangle(brush, 0, y, width, Math.Min(rowHeight, ClientSize.Height - y));
            using var border = new Pen(_colors.Border);
            e.Graphics.DrawLine(border, 0, y, width, y);
        }
    }

    private static System.Drawing.Drawing2D.GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // Four arcs of diameter 2*radius go clockwise from the top-left corner; AddArc joins them
        // with straight edges, and CloseFigure closes the final side.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
