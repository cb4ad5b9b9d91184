/*
 * The workstation's shift: the open one with its cash and payments received, opening one on a
 * register with its float, and closing it with the cash counted, which gives the difference to
 * what the drawer should hold. Each behind its profile permission (Turnos;Abrir|Fechar|Movimentos).
 * The closing summary can be sent by WhatsApp when the POS options turn it on.
 */
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// _shift and _closing are the state shared by all the methods. Every change to a shift goes
/// through Reload, which redraws the status, the grid and the buttons from that state.
/// </summary>
public sealed class ShiftManagementForm : Form
{
    private readonly AccessErpOperationsManager _operations;
    private readonly ErpUserSession _user;
    private readonly ErpPosPermissionMap _permissions;
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 96, Padding = new Padding(16, 8, 16, 8), Font = new Font("Segoe UI Semibold", 12F) };
    private readonly DataGridView _movements = BackOfficeUi.Grid("Documento", "Data", "Pagamento", "Valor (Kz)");
    private readonly ComboBox _registers = new() { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(ErpCashRegisterType.Name), Width = 220 };
    private readonly NumericUpDown _amount = new() { DecimalPlaces = 2, Maximum = 999999999, ThousandsSeparator = true, Width = 180, Font = new Font("Segoe UI", 12F) };
    private readonly Label _amountLabel = new() { AutoSize = true, Margin = new Padding(12, 14, 4, 0) };
    private readonly Button _open, _close, _send;
    /// <summary>
    /// Whether WhatsApp is on is read once, when the form opens. A change to that setting while the
    /// form is open is not seen.
    /// </summary>
    private readonly bool _whatsAppOn;
    /// <summary>
    /// This holds the open shift last loaded, or null when there is none. CloseShift uses it
    /// without a null check, because the close button is visible only while a shift is loaded.
    /// </summary>
    private ErpShiftSummary? _shift;
    /// <summary>
    /// This holds the summary of the last closing, or an empty string when no shift has closed
    /// since the last opening. Reload leaves that summary on the status label instead of the "no
    /// shift" text.
    /// </summary>
    private string _closing = "";

    public ShiftManagementForm(AccessErpOperationsManager operations, ErpUserSession user, ZenvitorWhatsAppService whatsApp, AccessErpPosSettingsManager erpSettings,
        ErpPosPermissionMap permissions, PosService sale)
    {
        (_operations, _user, _permissions) = (operations, user, permissions);
        BackOfficeUi.Prepare(this, "Gestão de turnos", 900, 600);
        _registers.Items.AddRange(operations.ReadCashRegisterTypes().ToArray());
        // The workstation's own register is used when its id is positive; otherwise the user's
        // register is used. For example, workstation 0 and user 3 give register 3.
        var preferred = operations.ReadWorkstationCashRegisterTypeId() is > 0 and var id ? id : user.CashRegisterTypeId;
        // When no register matches, the first one is chosen. When the list is empty nothing is
        // selected, and Open then asks for a register.
        _registers.SelectedItem = _registers.Items.Cast<ErpCashRegisterType>().FirstOrDefault(register => register.Id == preferred) ?? _registers.Items.Cast<object>().FirstOrDefault();
        _registers.AccessibleName = "Tipo de caixa";
        _amount.AccessibleName = "Valor";
        _open = BackOfficeUi.Button("ABRIR TURNO", DashboardButtonKind.Primary, Open, 170);
        _close = BackOfficeUi.Button("FECHAR TURNO", DashboardButtonKind.Danger, CloseShift, 170);
        // A cancelled prompt returns null, and then nothing is sent. A failed queueing raises the
        // gateway's error as the exception message.
        _send = BackOfficeUi.Button("ENVIAR FECHO", DashboardButtonKind.Neutral, () =>
        {
            if (BackOfficeUi.Ask(this, "Enviar fecho por WhatsApp", "Telemóvel") is { } phone && !WhatsAppBackgroundSender.TryQueue(whatsApp, phone, _closing, "fecho de turno", out var error))
                throw new InvalidOperationException("WhatsApp não enviado: " + error);
        }, 170);
        // The send button stays hidden until a shift has been closed.
        _send.Visible = false;
        _whatsAppOn = erpSettings.Read().WhatsApp.Enabled;
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8), WrapContents = false };
        actions.Controls.AddRange([_registers, _amountLabel, _amount, _open, _close, _send]);
        _registers.Margin = _amount.Margin = new Padding(8, 12, 8, 0);
        Controls.Add(_movements);
        Controls.Add(_status);
        Controls.Add(actions);
        // The bar is added after the actions panel, so it is docked first and takes the lowest
        // strip, with the actions above it.
        Controls.Add(BackOfficeUi.Bar(DockStyle.Bottom, BackOfficeUi.Button("FECHAR", DashboardButtonKind.Neutral, Close, 120)));
        _movements.BringToFront();
        Reload(operations.ReadOpenShiftForSales(true));
    }

    private void Reload(ErpShiftSummary? shift)
    {
        _shift = shift;
        _movements.Rows.Clear();
        if (shift is not null && _permissions.CanViewShiftMovements)
            foreach (var movement in _operations.ReadShiftMovements(shift.Id))
                _movements.Rows.Add(movement.DocumentNumber, movement.IssuedAt.ToString("dd/MM/yyyy HH:mm"), movement.PaymentMethod, movement.Amount.ToString("N2"));
        _movements.Visible = _permissions.CanViewShiftMovements;
        // The drawer amount is the opening float plus the cash received. For example, a float of
        // 5,000.00 and cash of 12,500.00 show 17,500.00 Kz.
        if (shift is not null)
            _status.Text = $"Turno #{shift.Id} aberto · {shift.RegisterName} · desde {shift.OpenedAt:dd/MM/yyyy HH:mm}\n" +
                $"Fundo inicial {shift.OpeningBalance:N2} Kz · numerário recebido {shift.CashTotal:N2} Kz · na gaveta {shift.OpeningBalance + shift.CashTotal:N2} Kz";
        else if (_closing.Length == 0)
            _status.Text = "Não existe turno aberto neste posto.";
        // Visible reads false until the form shows, so the choice is worked out apart.
        bool canOpen = shift is null && _permissions.CanOpenShift, canClose = shift is not null && _permissions.CanCloseShift;
        _registers.Visible = _open.Visible = canOpen;
        _close.Visible = canClose;
        _amountLabel.Text = shift is null ? "Fundo inicial" : "Numerário contado";
        _amountLabel.Visible = _amount.Visible = canOpen || canClose;
        // The amount is reset on every reload, so a float typed to open a shift is not reused as
        // the counted cash when closing it.
        _amount.Value = 0;
    }

    private void Open()
    {
        if (_registers.SelectedItem is not ErpCashRegisterType register) throw new InvalidOperationException("Seleccione o tipo de caixa.");
        // The old summary is cleared so that it is not shown again and cannot be sent after a new
        // opening.
        _closing = "";
        _send.Visible = false;
        Reload(_operations.OpenShift(_user, register.Id, _amount.Value));
    }

    private void CloseShift()
    {
        // The closing totals, including the difference, come back from the operations call; this
        // form only formats them.
        var closed = _operations.CloseShift(_user, _shift!.Id, _amount.Value);
        _closing = $"Fecho do turno #{closed.Id} · {closed.RegisterName}\nFundo inicial: {closed.OpeningBalance:N2} Kz\nNumerário recebido: {closed.CashTotal:N2} Kz\n" +
            $"Numerário contado: {closed.CountedCash:N2} Kz\nDiferença: {closed.Difference:N2} Kz";
        // The status is set before Reload(null) runs. Because _closing is not empty, Reload keeps
        // this summary instead of replacing it with the "no shift" text.
        _status.Text = _closing.Replace("\n", " · ");
        Reload(null);
        // The send button appears only after a closing, and only when WhatsApp was on when the
        // form opened.
        _send.Visible = _whatsAppOn;
    }
}
