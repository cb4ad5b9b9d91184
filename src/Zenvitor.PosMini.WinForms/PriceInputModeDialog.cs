/*
 * Borderless modal dialog that shows a line's description, its current price with and without VAT
 * and its VAT rate, then asks how a price should be read. The amounts are only displayed,
 * formatted to two decimals with Kz; nothing is calculated or stored. COM IVA and SEM IVA set
 * IncludesVat and close with OK. The close button, CANCELAR and Escape close with Cancel, leaving
 * IncludesVat false. Colours and button construction come from Theme, not from the POS Mini
 * palettes.
 */
using Zenvitor.PosGourmet.WinForms;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.PosMini.WinForms;

/// <summary>Diálogo avulso com IVA dinâmico, sem guardar preferências.</summary>
internal sealed class PriceInputModeDialog : Form
{
    internal PriceInputModeDialog(string description, decimal grossPrice, decimal netPrice, decimal vatRate)
    {
        Text = "Preço da linha seleccionada";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(660, 390);
        AutoScaleMode = AutoScaleMode.Dpi;
        // KeyPreview lets the form's KeyDown handler see Escape even while a button inside has
        // focus.
        BackColor = Theme.Background; ForeColor = Theme.Text; Font = new Font("Segoe UI", 10F); KeyPreview = true;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = Padding.Empty, Margin = Padding.Empty, BackColor = Theme.Background };
        // Fixed 70 px header and 94 px action bar; the info area takes whatever height remains.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 94F));
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty, BackColor = Theme.Surface };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
        var title = new Label { Text = "PREÇO DA LINHA SELECCIONADA", Dock = DockStyle.Fill, Padding = new Padding(24, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 15F), ForeColor = Theme.Text };
        // Setting DialogResult on a modal form closes it, so no explicit Close call is needed.
        var close = Theme.Button("×", Theme.Surface, 70); close.Dock = DockStyle.Fill; close.Margin = Padding.Empty; close.Font = new Font("Segoe UI", 20F); close.ForeColor = Theme.Red; close.Click += (_, _) => DialogResult = DialogResult.Cancel;
        header.Controls.Add(title, 0, 0); header.Controls.Add(close, 1, 0);
        var info = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(32, 22, 32, 12), BackColor = Theme.Background };
        // The description row gets 34% of the info area and each of the three price rows 22%.
        info.RowStyles.Add(new RowStyle(SizeType.Percent, 34F)); info.RowStyles.Add(new RowStyle(SizeType.Percent, 22F)); info.RowStyles.Add(new RowStyle(SizeType.Percent, 22F)); info.RowStyles.Add(new RowStyle(SizeType.Percent, 22F));
        info.Controls.Add(Info(description, 13F, FontStyle.Bold), 0, 0); info.Controls.Add(Info($"Preço actual com IVA:  {grossPrice:N2} Kz", 11F), 0, 1); info.Controls.Add(Info($"Preço actual sem IVA:  {netPrice:N2} Kz", 11F), 0, 2); info.Controls.Add(Info($"Taxa de IVA da linha:  {vatRate:N2}%", 10F, color: Theme.Muted), 0, 3);
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(18), BackColor = Theme.Surface };
        // The two mode buttons share 76% of the width equally, and cancel gets the remaining 24%.
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24F));
        var brand = Action("COM IVA", Theme.Brand, () => SelectMode(true));
        var neutral = Action("SEM IVA", Theme.NavySoft, () => SelectMode(false));
        var cancel = Action("CANCELAR", Theme.Surface, () => DialogResult = DialogResult.Cancel); cancel.ForeColor = Theme.Text;
        actions.Controls.Add(brand, 0, 0); actions.Controls.Add(neutral, 1, 0); actions.Controls.Add(cancel, 2, 0);
        root.Controls.Add(header, 0, 0); root.Controls.Add(info, 0, 1); root.Controls.Add(actions, 0, 2); Controls.Add(root);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
    }
    /// <summary>
    /// Meaningful only after DialogResult.OK; on any cancel path it keeps its default false.
    /// </summary>
    internal bool IncludesVat { get; private set; }
    private void SelectMode(bool includesVat) { IncludesVat = includesVat; DialogResult = DialogResult.OK; }
    private static Label Info(string text, float size, FontStyle style = FontStyle.Regular, Color? color = null) => new() { Text = text, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", size, style), ForeColor = color ?? Theme.Text };
    /// <summary>
    /// Each button fills its layout cell inside a 5 px margin and runs the given delegate on click.
    /// </summary>
    private static Button Action(string text, Color color, Action action) { var b = Theme.Button(text, color, 58); b.Dock = DockStyle.Fill; b.Margin = new Padding(5); b.Click += (_, _) => action(); return b; }
}
