/*
 * Chooses a product's optional modifiers before it is added to the sale. Mandatory ones are shown
 * ticked and fixed, as the sale engine applies them anyway.
 */
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.WinForms;

public sealed class ModifierSelectionDialog : Form
{
    private readonly List<(CheckBox Box, ProductModifier Modifier)> _choices = [];

    public ModifierSelectionDialog(Product product)
    {
        BackOfficeUi.Prepare(this, "Complementos · " + product.Name, 560, 180 + 52 * Math.Min(product.Modifiers.Count, 8));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
        foreach (var modifier in product.Modifiers.OrderBy(modifier => modifier.Id))
        {
            var box = new CheckBox
            {
                Text = $"{modifier.Description}  ·  {modifier.Price:N2} Kz{(modifier.IsOptional ? "" : "  (obrigatório)")}",
                Checked = !modifier.IsOptional, Enabled = modifier.IsOptional, Width = ClientSize.Width - 60, Height = 44,
                Font = new Font("Segoe UI", 12F), Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat
            };
            _choices.Add((box, modifier));
            list.Controls.Add(box);
        }
        var confirm = BackOfficeUi.Button("CONFIRMAR", DashboardButtonKind.Primary, () => DialogResult = DialogResult.OK);
        var cancel = BackOfficeUi.Button("CANCELAR", DashboardButtonKind.Neutral, () => DialogResult = DialogResult.Cancel);
        Controls.Add(list);
        Controls.Add(BackOfficeUi.Bar(DockStyle.Bottom, confirm, cancel));
        list.BringToFront();
        AcceptButton = confirm;
        CancelButton = cancel;
    }

    /// <summary>The ticked modifiers, mandatory ones included.</summary>
    public IReadOnlyCollection<int> SelectedModifierIds => _choices.Where(choice => choice.Box.Checked).Select(choice => choice.Modifier.Id).ToList();
}
