/*
 * Applies a price level (PVP1..3, each with its unit) of the sale's price list to the chosen line
 * or to every line. The list is the account's, else the user's sub-unit's; a line whose product
 * has no such level keeps its price.
 */
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Row i of the grid is read back as lines[i] and prices[i], the order in which the rows were
/// added. The prices are read once, when the dialog opens, and Apply uses those values.
/// </summary>
public sealed class AccountPriceListDialog : Form
{
    private readonly DataGridView _grid = BackOfficeUi.Grid("Artigo", "Qtd.", "Nível", "PVP1", "PVP2", "PVP3");
    private readonly CheckBox _allLines = new() { Text = "Aplicar a todas as linhas", AutoSize = true, Margin = new Padding(12) };

    public AccountPriceListDialog(PosService service, AccessErpPriceListManager priceLists, Account account, ErpUserSession user, bool operationAuthorized)
    {
        BackOfficeUi.Prepare(this, "Promoções e listas de preços", 900, 520);
        // A PriceListId of zero or below counts as no list, so the user's SubUnitId is passed as
        // the list id instead.
        var listId = account.PriceListId > 0 ? account.PriceListId : user.SubUnitId;
        // Removed lines and lines with no product (ProductId zero or below) get no row, so no
        // level can be applied to them.
        var lines = account.Lines.Where(line => !line.IsRemoved && line.ProductId > 0).ToList();
        var prices = lines.Select(line => priceLists.ReadProductPrice(line.ProductId, listId, user.ProfileId)).ToList();
        // A level with no positive price or a blank unit shows as "—". Otherwise the cell is the
        // N2 price and the unit, such as "1 500,00 / CX" under a Portuguese culture.
        static string Level(decimal price, string unit) => price > 0 && unit.Trim().Length > 0 ? $"{price:N2} / {unit}" : "—";
        for (var i = 0; i < lines.Count; i++)
            _grid.Rows.Add(lines[i].Description, $"{lines[i].Quantity:0.###}", "PVP" + lines[i].PriceLevel, Level(prices[i].GrossPrice1, prices[i].Unit1),
                Level(prices[i].GrossPrice2, prices[i].Unit2), Level(prices[i].GrossPrice3, prices[i].Unit3));
        _grid.Columns[0].FillWeight = 260;

        void Apply(int level)
        {
            // With the box ticked, every listed line is chosen. Otherwise only selected rows are
            // chosen, and BackOfficeUi.Grid sets MultiSelect off, so that is at most one row.
            var chosen = Enumerable.Range(0, lines.Count).Where(i => _allLines.Checked || _grid.Rows[i].Selected).ToList();
            if (chosen.Count == 0) throw new InvalidOperationException("Seleccione a linha a que aplicar o preço.");
            var applied = 0;
            foreach (var i in chosen)
            {
                var p = prices[i];
                // Level 1 always uses factor 1, while levels 2 and 3 take their unit's factor from
                // the price record. Any level other than 1 or 2 is read as level 3.
                var (price, unit, factor) = level switch { 1 => (p.GrossPrice1, p.Unit1, 1m), 2 => (p.GrossPrice2, p.Unit2, p.Factor2), _ => (p.GrossPrice3, p.Unit3, p.Factor3) };
                // A line whose level lacks a positive price, a positive factor or a unit is
                // skipped without a message; these are the cells shown as "—".
                if (price <= 0 || factor <= 0 || string.IsNullOrWhiteSpace(unit)) continue;
                service.SetLinePriceUnit(account.Id, lines[i].Id, price, unit, factor, level, operationAuthorized);
                applied++;
            }
            // This throws only when no chosen line took the level. If some lines were skipped and
            // others applied, the dialog still closes with OK. BackOfficeUi.Run shows the
            // exceptions and keeps the dialog open.
            if (applied == 0) throw new InvalidOperationException($"Nenhum dos artigos escolhidos tem PVP{level} na lista de preços.");
            Changed = true;
            DialogResult = DialogResult.OK;
        }

        Controls.Add(_grid);
        _grid.BringToFront();
        // The bar flows right to left, so FECHAR is at the right edge, then PVP3, PVP2 and PVP1,
        // with the check box leftmost.
        Controls.Add(BackOfficeUi.Bar(DockStyle.Bottom,
            BackOfficeUi.Button("FECHAR", DashboardButtonKind.Neutral, () => DialogResult = DialogResult.Cancel, 120),
            BackOfficeUi.Button("PVP3", DashboardButtonKind.Primary, () => Apply(3), 120),
            BackOfficeUi.Button("PVP2", DashboardButtonKind.Primary, () => Apply(2), 120),
            BackOfficeUi.Button("PVP1", DashboardButtonKind.Primary, () => Apply(1), 120),
            _allLines));
    }

    /// <summary>True once a level was applied to a line.</summary>
    public bool Changed { get; private set; }
}
