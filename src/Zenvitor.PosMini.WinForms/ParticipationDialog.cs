/*
 * Lets the cashier pick a co-paying entity, covered amount and reference for an account, then
 * either authorise it through ParticipationService or remove the existing co-payment. The
 * constructor pre-fills the fields from the account's current participation, falling back to the
 * account total, and stacks the inputs with Field. Authorising runs ApplyAsync, which stores the
 * service's result in Allocation and closes with OK. Removing also closes with OK but leaves
 * Allocation null, and going back closes with Cancel, so a caller should read Allocation only
 * after an OK result.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;
using System.Drawing;

namespace Zenvitor.PosMini.WinForms;

internal sealed class ParticipationDialog : Form
{
    /// <summary>
    /// Null after an OK result means the co-payment is to be removed.
    /// </summary>
    public ParticipationAllocation? Allocation { get; private set; }
    private readonly Account _account;
    private readonly ParticipationService _service;
    private readonly ComboBox _entity = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _amount = new() { DecimalPlaces = 2, Maximum = 999_999_999_999, ThousandsSeparator = true };
    private readonly TextBox _reference = new();

    internal ParticipationDialog(Account account, ParticipationService service)
    {
        _account = account; _service = service;
        Text = "Comparticipação"; Width = 690; Height = 430; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.None;
        BackColor = Theme.Background; Padding = new Padding(20);
        var entities = service.AvailableEntities();
        _entity.DataSource = entities; _entity.DisplayMember = nameof(ParticipationEntityProfile.EntityName);
        // Clamping keeps the prefill inside the control's 0 to Maximum range, which the Value
        // setter requires; a negative total, for example, becomes 0.
        _amount.Value = Math.Clamp(account.Participation?.Amount ?? account.Total, 0, _amount.Maximum);
        _reference.Text = account.Participation?.BeneficiaryReference ?? string.Empty;

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        var title = Theme.Label("RESPONSABILIDADE DE PAGAMENTO", 16, FontStyle.Bold, Theme.Navy);
        title.Dock = DockStyle.Fill; title.TextAlign = ContentAlignment.MiddleCenter;
        panel.Controls.Add(title, 0, 0);
        panel.Controls.Add(Field("Entidade comparticipadora", _entity), 0, 1);
        panel.Controls.Add(Field($"Valor comparticipado (total da venda: {account.Total:N2} Kz)", _amount), 0, 2);
        panel.Controls.Add(Field("Referência do beneficiário / apólice", _reference), 0, 3);
        var note = Theme.Label("A comparticipação não altera preços, descontos, impostos ou stock. Apenas divide quem paga o documento.", 10, FontStyle.Regular, Theme.Muted);
        note.Dock = DockStyle.Fill; note.AutoSize = false;
        panel.Controls.Add(note, 0, 4);
        var actions = new Panel { Dock = DockStyle.Fill };
        var back = Theme.Button("VOLTAR", Theme.Muted, 44); back.Dock = DockStyle.Left; back.Width = 170; back.DialogResult = DialogResult.Cancel;
        // Removal only makes sense when the account already carries a participation.
        var remove = Theme.Button("REMOVER", Theme.Red, 44); remove.Dock = DockStyle.Right; remove.Width = 150; remove.Enabled = account.Participation is not null;
        remove.Click += (_, _) => { Allocation = null; DialogResult = DialogResult.OK; };
        var apply = Theme.Button("AUTORIZAR", Theme.Green, 44); apply.Dock = DockStyle.Right; apply.Width = 190;
        // The handler is async void, so any exception would be unobserved; ApplyAsync catches
        // everything itself. The button is disabled while the request runs, so a second click or
        // Enter can't authorise the co-payment twice.
        apply.Click += async (_, _) => { apply.Enabled = false; await ApplyAsync(); apply.Enabled = true; };
        actions.Controls.Add(back); actions.Controls.Add(apply); actions.Controls.Add(remove);
        panel.Controls.Add(actions, 0, 5);
        Controls.Add(panel);
        // Enter triggers authorisation and Esc acts as the back button, whose Cancel result closes
        // the dialog.
        AcceptButton = apply; CancelButton = back;
        // With no entities nothing can be authorised, but removing an existing co-payment is still
        // allowed.
        if (entities.Count == 0) apply.Enabled = false;
    }

    private async Task ApplyAsync()
    {
        try
        {
            // Throwing here sends the message through the same warning box that service failures
            // use.
            if (_entity.SelectedItem is not ParticipationEntityProfile entity) throw new InvalidOperationException("Este posto não possui entidades de comparticipação autorizadas.");
            UseWaitCursor = true;
            // If authorisation fails, Allocation keeps its previous value and the dialog stays
            // open for another try.
            Allocation = await _service.AuthorizeAsync(_account, entity, _amount.Value, _reference.Text);
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { PosMessageBox.Show(this, ex.Message, "Comparticipação", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Builds a fixed 25-pixel label row above a row that gives the control all remaining height.
    /// It also sets the control's docking and font.
    /// </summary>
    private static Control Field(string label, Control control)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 3, 0, 3) };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var title = Theme.Label(label, 9, FontStyle.Bold, Theme.Muted); title.Dock = DockStyle.Fill; title.AutoSize = false;
        control.Dock = DockStyle.Fill; control.Font = new Font("Segoe UI", 12);
        panel.Controls.Add(title); panel.Controls.Add(control);
        return panel;
    }
}
