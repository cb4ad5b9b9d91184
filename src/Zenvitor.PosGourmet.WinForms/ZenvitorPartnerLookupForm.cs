/*
 * Picks an ERP third party (TERCEIROS) as a co-payment partner: search by name, code, till code or
 * tax id; a double-click or ESCOLHER confirms the row.
 */
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public sealed class ZenvitorPartnerLookupForm : Form
{
    /// <summary>
    /// Find fills these columns in this order. Each row's Tag keeps its PartnerLookupRow, and
    /// Choose reads the partner back from that Tag.
    /// </summary>
    private readonly DataGridView _grid = BackOfficeUi.Grid("Código", "Código POS", "Designação", "NIF");

    public ZenvitorPartnerLookupForm(ZenvitorErpConfiguration configuration, ErpUserSession user, bool useOnlyPartnerEntities)
    {
        BackOfficeUi.Prepare(this, useOnlyPartnerEntities ? "Entidades parceiras do Zenvitor" : "Terceiros do Zenvitor", 860, 540);
        var customers = new AccessErpCustomerManager(configuration);
        var search = new TextBox { Dock = DockStyle.Top, AccessibleName = "Pesquisar", Font = new System.Drawing.Font("Segoe UI", 13F) };
        // Clears the grid and searches again on every keystroke, so the grid shows only the latest
        // query's results.
        void Find()
        {
            _grid.Rows.Clear();
            foreach (var partner in customers.SearchPartners(search.Text, useOnlyPartnerEntities))
                _grid.Rows[_grid.Rows.Add(partner.Code, partner.PosCode, partner.Description, partner.TaxId)].Tag = partner;
        }
        void Choose()
        {
            // Throws instead of closing when there is no current row. DialogResult is set only
            // after SelectedPartner has a value.
            SelectedPartner = _grid.CurrentRow?.Tag as PartnerLookupRow ?? throw new InvalidOperationException("Seleccione a entidade.");
            DialogResult = DialogResult.OK;
        }
        search.TextChanged += (_, _) => BackOfficeUi.Run(this, Find);
        // A header double-click gives RowIndex -1, so it is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) BackOfficeUi.Run(this, Choose); };
        // Gives the description column a larger share of the free width.
        _grid.Columns[2].FillWeight = 250;
        Controls.Add(_grid);
        Controls.Add(search);
        Controls.Add(BackOfficeUi.Bar(DockStyle.Bottom,
            BackOfficeUi.Button("ESCOLHER", DashboardButtonKind.Primary, Choose),
            BackOfficeUi.Button("CANCELAR", DashboardButtonKind.Neutral, () => DialogResult = DialogResult.Cancel)));
        // WinForms docks controls by z-order, so bringing the grid to the front lets it take the
        // space left between the search box and the button bar.
        _grid.BringToFront();
        // Loads the list once, with empty search text, before the user types anything.
        Find();
    }

    public PartnerLookupRow? SelectedPartner { get; private set; }
}
