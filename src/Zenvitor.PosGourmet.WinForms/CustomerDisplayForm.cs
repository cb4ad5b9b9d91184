/*
 * The customer-facing window: on the screen the settings choose, the current sale's lines and
 * total, or the welcome text and the highlighted products in turn while no sale is open.
 */
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.WinForms;

public sealed class CustomerDisplayForm : Form
{
    private readonly Label _header = new() { Dock = DockStyle.Top, Height = 90, TextAlign = ContentAlignment.MiddleCenter, BackColor = Theme.Brand, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 26F) };
    private readonly Label _idle = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 30F) };
    private readonly DataGridView _lines = BackOfficeUi.Grid("Artigo", "Qtd.", "Preço", "Total");
    private readonly Label _total = new() { Dock = DockStyle.Bottom, Height = 110, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 30, 0), BackColor = Theme.Surface, Font = new Font("Segoe UI", 40F, FontStyle.Bold) };
    /// <summary>
    /// On each tick, the rotation moves to the next highlighted product. The index only grows;
    /// ShowIdle wraps it with a modulo.
    /// </summary>
    private readonly System.Windows.Forms.Timer _rotation = new() { Interval = 5000 };
    private CustomerDisplaySettings _settings;
    private List<Product> _advertisements = [];
    private int _advertisementIndex;

    public CustomerDisplayForm(CustomerDisplaySettings settings, CustomerDisplaySettingsManager manager)
    {
        _settings = settings;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Theme.Ignore(this);
        _lines.DefaultCellStyle.Font = _lines.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 18F);
        // Nothing is chosen on the customer's side, so no row looks selected.
        (_lines.DefaultCellStyle.SelectionBackColor, _lines.DefaultCellStyle.SelectionForeColor) = (Theme.Surface, Theme.Text);
        // Rows and the header are 44 pixels high to fit the 18-point font set above.
        _lines.RowTemplate.Height = 44;
        _lines.ColumnHeadersHeight = 44;
        _lines.Columns[0].FillWeight = 300;
        // _lines and _idle fill the same middle area; Render keeps exactly one of them visible.
        // The header is added last, so it docks first and stays at the top.
        Controls.Add(_lines);
        Controls.Add(_idle);
        Controls.Add(_total);
        Controls.Add(_header);
        _rotation.Tick += (_, _) => { _advertisementIndex++; ShowIdle(); };
        _rotation.Start();
        // ApplySettings places the window on its screen before the first Render. Render then
        // starts in the idle state, with the empty table's room name as the header.
        ApplySettings(settings, manager);
        Render(null, new DiningTable());
    }

    public void ApplySettings(CustomerDisplaySettings settings, CustomerDisplaySettingsManager manager)
    {
        _settings = settings;
        // The window takes the whole screen's bounds and has no border, so it covers that screen.
        Bounds = manager.ScreenFor(settings).Bounds;
        ShowIdle();
    }

    /// <summary>Only available products marked highlighted are shown.</summary>
    public void SetAdvertisements(IEnumerable<Product> products)
    {
        // The filter is applied only here, so a product's changed flags show only after this is
        // called again.
        _advertisements = products.Where(product => product.IsAvailable && product.IsHighlighted).ToList();
        ShowIdle();
    }

    public void Render(Account? account, DiningTable table)
    {
        var lines = account?.Lines.Where(line => !line.IsRemoved).ToList() ?? [];
        _lines.Rows.Clear();
        foreach (var line in lines)
            _lines.Rows.Add(line.Description, $"{line.Quantity:0.###} {line.Unit}", $"{line.UnitGrossPrice:N2}", $"{line.Total:N2}");
        // On a long sale, the grid scrolls so the newest line stays in view.
        if (lines.Count > 0) _lines.FirstDisplayedScrollingRowIndex = lines.Count - 1;
        _header.Text = account is null ? table.RoomName : $"{table.RoomName}  ·  {table.Name}  ·  Venda n.º {account.Number}";
        _total.Text = $"TOTAL  {account?.Total ?? 0m:N2} Kz";
        // Visibility follows the remaining lines, not the account. An open sale whose lines were
        // all removed shows the idle text and hides the total.
        _lines.Visible = _total.Visible = lines.Count > 0;
        _idle.Visible = lines.Count == 0;
        ShowIdle();
    }

    private void ShowIdle()
    {
        // With three products and an index of 7, product 1 shows (7 % 3). With advertisements off
        // or no products, only the welcome text is shown.
        var product = _settings.ShowAdvertisements && _advertisements.Count > 0 ? _advertisements[_advertisementIndex % _advertisements.Count] : null;
        _idle.Text = product is null ? _settings.WelcomeText : $"{_settings.WelcomeText}\n\n{product.Name}\n{product.GrossPrice:N2} Kz";
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not one of the form's controls, so it is disposed here explicitly.
        if (disposing) _rotation.Dispose();
        base.Dispose(disposing);
    }
}
