/*
 * Five modal Windows Forms dialogs for the till. Each one builds its controls in its constructor
 * and sets DialogResult to OK only after its own check passes. It then exposes the operator's
 * choice through read-only properties, which the caller reads after ShowDialog returns. When a
 * check fails, the message goes through MiniMessage.Error and the dialog stays open. The dialogs
 * share no state with each other.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.WinForms;

/// <summary>
/// Collects the document type, payment method and amount received for one account, and builds a
/// CloseAccountRequest only when the settlement validates.
/// </summary>
internal sealed class CloseSaleDialog : Form
{
    private readonly Account _account;
    private readonly ComboBox _documents = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _methods = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// The maximum is 999999999999, so the constructor clamps the default amount to it: assigning a
    /// Value above Maximum would throw.
    /// </summary>
    private readonly NumericUpDown _received = new() { DecimalPlaces = 2, Maximum = 999999999999M, ThousandsSeparator = true };

    internal CloseSaleDialog(Account account, IReadOnlyList<SalesDocumentType> documents, IReadOnlyList<PaymentMethod> methods)
    {
        _account = account;
        Text = "Fechar venda";
        Width = 620; Height = 470; StartPosition = FormStartPosition.CenterParent;
        BackColor = Ui.Background; Font = new Font("Segoe UI", 11F);

        // The nine controls are added without cell positions, so they fill the single column from
        // top to bottom in the order they are added.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, RowCount = 9 };
        panel.Controls.Add(Ui.Label($"TOTAL  {account.Total:N2} Kz", 22, FontStyle.Bold, Ui.Orange));
        panel.Controls.Add(Ui.Label("CLIENTE  " + account.CustomerName + "  ·  NIF " + account.CustomerTaxId, 10, FontStyle.Bold, null));
        panel.Controls.Add(Ui.Label("Documento", 10, FontStyle.Bold, null));
        panel.Controls.Add(_documents);
        panel.Controls.Add(Ui.Label("Modalidade", 10, FontStyle.Bold, null));
        panel.Controls.Add(_methods);
        panel.Controls.Add(Ui.Label("Valor recebido", 10, FontStyle.Bold, null));
        panel.Controls.Add(_received);
        var confirm = Ui.Button("EMITIR E FECHAR", Ui.Green, 52);
        confirm.Click += (_, _) => Confirm();
        panel.Controls.Add(confirm);
        Controls.Add(panel);

        // The lists are copied with ToList before binding; once bound, the first item is normally
        // selected. If a list is empty, SelectedItem stays null and Confirm reports it.
        _documents.DataSource = documents.ToList();
        _documents.DisplayMember = nameof(SalesDocumentType.DisplayName);
        _methods.DataSource = methods.ToList();
        _methods.DisplayMember = nameof(PaymentMethod.DisplayName);
        // The received amount starts at the account total, so an exact payment needs no typing.
        // For example, a total of 1 250,00 shows 1 250,00.
        _received.Value = Math.Min(_received.Maximum, account.Total);
        AcceptButton = confirm;
    }

    /// <summary>
    /// Stays null until Confirm succeeds, so the caller should read it only after an OK result.
    /// </summary>
    internal CloseAccountRequest? Request { get; private set; }

    private void Confirm()
    {
        try
        {
            // Missing selections throw, so every failure goes to the single catch below, which
            // shows the message and keeps the dialog open.
            var document = _documents.SelectedItem as SalesDocumentType ?? throw new InvalidOperationException("Seleccione o documento.");
            var settlement = new PaymentSettlement { DocumentTotal = _account.Total };
            // When the document needs no payment, the settlement carries only DocumentTotal, and
            // the method and amount fields are ignored.
            if (document.PaymentRequired)
            {
                var method = _methods.SelectedItem as PaymentMethod ?? throw new InvalidOperationException("Seleccione a modalidade.");
                settlement.Add(method, _received.Value);
            }
            // Validate gets the same flag as the branch above; anything it throws stops the
            // request from being built.
            settlement.Validate(document.PaymentRequired);
            Request = new CloseAccountRequest
            {
                CustomerId = _account.CustomerId, CustomerName = _account.CustomerName, CustomerTaxId = _account.CustomerTaxId,
                CustomerTaxCountryCode = _account.CustomerTaxCountryCode, CustomerPhone = _account.CustomerPhone, SalesDocumentTypeId = document.Id,
                Settlement = settlement
            };
            // Setting DialogResult closes the modal form and makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { MiniMessage.Error(this, ex.Message); }
    }
}

/// <summary>
/// The operator picks a supervisor button, which fills the read-only login box. The credential is
/// then typed, read by a card reader or entered on the on-screen keypad into the masked box, and a
/// reason is confirmed.
/// </summary>
internal sealed class SupervisorDialog : Form
{
    private readonly TextBox _login;
    private readonly TextBox _password;
    private readonly TextBox _reason;

    internal SupervisorDialog(string operation, IReadOnlyList<MiniOperator> supervisors)
    {
        _login = new TextBox();
        _password = new TextBox { UseSystemPasswordChar = true, Font = new Font("Segoe UI", 16F) };
        _reason = new TextBox { Multiline = true, Height = 70 };
        Text = "Autorização de supervisor";
        Width = 820; Height = 680; MinimumSize = new Size(720, 600); StartPosition = FormStartPosition.CenterParent;
        BackColor = Ui.Background;
        // The reason starts as the operation text, so the operator can confirm it unchanged or
        // edit it.
        _reason.Text = operation;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 7 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        // The seven rows hold, in order: the title, the supervisor buttons, labels, the credential
        // boxes, labels, the reason and keypad (which take the remaining height), and the confirm
        // button.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        var title = Ui.Label(operation, 14F, FontStyle.Bold, Ui.Orange); title.Dock = DockStyle.Fill;
        panel.Controls.Add(title, 0, 0); panel.SetColumnSpan(title, 2);
        var choices = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, BackColor = Ui.Background };
        foreach (var supervisor in supervisors)
        {
            var choice = Ui.Button($"{supervisor.DisplayName}\n{supervisor.Role}  ·  NÍVEL {supervisor.Level}", Ui.NavySoft, 72);
            choice.Width = 230; choice.Tag = supervisor;
            // Each foreach iteration has its own supervisor variable, so each button fills its own
            // login. Moving focus to the password box sends a swipe or typed key straight into it.
            choice.Click += (_, _) => { _login.Text = supervisor.LoginName; _password.Focus(); };
            choices.Controls.Add(choice);
        }
        // With no supervisors the login can never be filled, so confirmation is always refused.
        if (supervisors.Count == 0)
            choices.Controls.Add(Ui.Label("Não existem operadores superiores com a permissão requerida.", 10, FontStyle.Bold, Ui.Red));
        panel.Controls.Add(choices, 0, 1); panel.SetColumnSpan(choices, 2);
        var credentialLabel = Ui.Label("Supervisor seleccionado", 9, FontStyle.Bold, null); credentialLabel.Dock = DockStyle.Fill;
        panel.Controls.Add(credentialLabel, 0, 2);
        var credentialHint = Ui.Label("Chave, cartão magnético/RFID ou palavra-passe", 9, FontStyle.Bold, null); credentialHint.Dock = DockStyle.Fill;
        panel.Controls.Add(credentialHint, 1, 2);
        // Read-only, so only a supervisor button or the single-supervisor preselection can set the
        // login.
        _login.Dock = DockStyle.Fill; _login.ReadOnly = true; _login.Font = new Font("Segoe UI", 13F);
        panel.Controls.Add(_login, 0, 3);
        _password.Dock = DockStyle.Fill; panel.Controls.Add(_password, 1, 3);
        var reasonLabel = Ui.Label("Motivo / operação", 9, FontStyle.Bold, null); reasonLabel.Dock = DockStyle.Fill;
        panel.Controls.Add(reasonLabel, 0, 4);
        var keypadLabel = Ui.Label("Teclado para chave numérica", 9, FontStyle.Bold, null); keypadLabel.Dock = DockStyle.Fill;
        panel.Controls.Add(keypadLabel, 1, 4);
        _reason.Dock = DockStyle.Fill; panel.Controls.Add(_reason, 0, 5);
        panel.Controls.Add(BuildKeypad(), 1, 5);
        var confirm = Ui.Button("AUTORIZAR", Ui.Green, 52);
        confirm.Click += (_, _) =>
        {
            // Only checks that all three fields are non-blank. The credential is not verified
            // here; the caller receives it through Credentials.
            if (string.IsNullOrWhiteSpace(_login.Text) || string.IsNullOrWhiteSpace(_password.Text) || string.IsNullOrWhiteSpace(_reason.Text))
                MiniMessage.Error(this, "Seleccione o supervisor, leia/digite a credencial e confirme o motivo.");
            else DialogResult = DialogResult.OK;
        };
        confirm.Dock = DockStyle.Fill;
        panel.Controls.Add(confirm, 0, 6); panel.SetColumnSpan(confirm, 2);
        Controls.Add(panel);
        AcceptButton = confirm;
        // O foco fica sempre na leitura/digitação da credencial; o login aparece apenas como referência.
        Shown += (_, _) =>
        {
            // This runs on Shown because focusing a control before the form is visible has no
            // effect. A single supervisor is preselected.
            if (supervisors.Count == 1) _login.Text = supervisors[0].LoginName;
            _password.Focus();
        };
    }

    /// <summary>
    /// Lays out a 3×4 keypad in row-major order. Index i goes to column i % 3 and row i / 3; for
    /// example, "0" at i = 10 lands in column 1, row 3.
    /// </summary>
    private Control BuildKeypad()
    {
        var pad = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4 };
        for (var c = 0; c < 3; c++) pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        for (var r = 0; r < 4; r++) pad.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
        var keys = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "LIMPAR", "0", "⌫" };
        for (var i = 0; i < keys.Length; i++)
        {
            // key is declared inside the loop body, so each click handler captures its own label
            // rather than the final value.
            var key = keys[i];
            var button = Ui.Button(key, key == "LIMPAR" ? Ui.Red : Ui.NavySoft, 42);
            button.Dock = DockStyle.Fill; button.Margin = new Padding(3);
            button.Click += (_, _) =>
            {
                if (key == "LIMPAR") _password.Clear();
                else if (key == "⌫" && _password.TextLength > 0) _password.Text = _password.Text[..^1];
                else if (key.Length == 1 && char.IsDigit(key[0])) _password.AppendText(key);
                // Focus returns to the password box with the caret at the end, so further typing
                // or a card read appends after the keypad input.
                _password.Focus();
                _password.SelectionStart = _password.TextLength;
            };
            pad.Controls.Add(button, i % 3, i / 3);
        }
        return pad;
    }

    /// <summary>
    /// The login is trimmed but the password is passed as entered, so any spaces in a credential
    /// are kept.
    /// </summary>
    internal SupervisorCredentials Credentials => new(_login.Text.Trim(), _password.Text);
    internal string Reason => _reason.Text.Trim();
}

/// <summary>
/// Lists suspended accounts as one summary line each and returns OK only when one is selected.
/// </summary>
internal sealed class SuspendedSalesDialog : Form
{
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F) };
    internal SuspendedSalesDialog(IReadOnlyList<Account> sales)
    {
        Text = "Recuperar venda suspensa";
        Width = 760; Height = 520; StartPosition = FormStartPosition.CenterParent;
        // Each account is wrapped so the ListBox shows SaleChoice.ToString, while SelectedSale
        // still recovers the Account.
        _list.DataSource = sales.Select(value => new SaleChoice(value)).ToList();
        var recover = Ui.Button("RECUPERAR", Ui.Green, 52);
        recover.Dock = DockStyle.Bottom;
        recover.Click += (_, _) => Confirm();
        // The Fill list is added before the Bottom button, so the button docks first and the list
        // fills the space above it without covering it.
        Controls.Add(_list); Controls.Add(recover); AcceptButton = recover;
        _list.DoubleClick += (_, _) => Confirm();
    }
    internal Account? SelectedSale => (_list.SelectedItem as SaleChoice)?.Account;
    /// <summary>
    /// With an empty list or no selection, both the button and a double-click do nothing.
    /// </summary>
    private void Confirm() { if (SelectedSale is null) return; DialogResult = DialogResult.OK; }
    private sealed record SaleChoice(Account Account)
    {
        /// <summary>
        /// Account 7 shows as "#0007", and the line count leaves out removed lines.
        /// </summary>
        public override string ToString() => $"#{Account.Number:0000}  ·  {Account.UpdatedAt:dd/MM HH:mm}  ·  {Account.CustomerName}  ·  {Account.Lines.Count(x => !x.IsRemoved)} linhas  ·  {Account.Total:N2} Kz";
    }
}

/// <summary>
/// Asks for one decimal within a range given by the caller.
/// </summary>
internal sealed class DecimalInputDialog : Form
{
    /// <summary>
    /// These wide bounds are replaced in the constructor.
    /// </summary>
    private readonly NumericUpDown _value = new() { DecimalPlaces = 2, Maximum = 999999999, Minimum = -999999999 };
    internal DecimalInputDialog(string title, string label, decimal initial, decimal minimum, decimal maximum)
    {
        Text = title; Width = 440; Height = 230; StartPosition = FormStartPosition.CenterParent;
        _value.Minimum = minimum;
        _value.Maximum = maximum;
        // Clamping stops the Value assignment from throwing; for example, an initial 150 with a
        // range of 0–100 shows 100. Math.Clamp throws if minimum exceeds maximum.
        _value.Value = Math.Clamp(initial, minimum, maximum);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 3 };
        panel.Controls.Add(Ui.Label(label, 11F, FontStyle.Bold, null));
        panel.Controls.Add(_value);
        var ok = Ui.Button("CONFIRMAR", Ui.Green, 52);
        // No further check is needed, because the control keeps its value inside the range.
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        panel.Controls.Add(ok);
        Controls.Add(panel); AcceptButton = ok;
    }
    internal decimal Value => _value.Value;
}

/// <summary>
/// Picks the cash register type and the starting float for opening the register.
/// </summary>
internal sealed class ShiftOpenDialog : Form
{
    private readonly ComboBox _registers = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Minimum keeps its default of zero, so the float cannot be negative.
    /// </summary>
    private readonly NumericUpDown _opening = new() { DecimalPlaces = 2, Maximum = 999999999, ThousandsSeparator = true };

    internal ShiftOpenDialog(IReadOnlyList<ErpCashRegisterType> registers, int preferredId)
    {
        Text = "Abrir caixa"; Width = 520; Height = 300; StartPosition = FormStartPosition.CenterParent;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), ColumnCount = 1, RowCount = 5 };
        panel.Controls.Add(Ui.Label("ABERTURA DE CAIXA", 15F, FontStyle.Bold, Ui.Orange));
        panel.Controls.Add(Ui.Label("Tipo de caixa", 10F, FontStyle.Bold, null));
        panel.Controls.Add(_registers);
        panel.Controls.Add(Ui.Label("Fundo inicial", 10F, FontStyle.Bold, null));
        panel.Controls.Add(_opening);
        var open = Ui.Button("ABRIR", Ui.Green, 52);
        open.Dock = DockStyle.Bottom;
        // A register type is required, so an empty list always refuses.
        open.Click += (_, _) => { if (SelectedRegister is null) MiniMessage.Error(this, "Seleccione o tipo de caixa."); else DialogResult = DialogResult.OK; };
        // As with the suspended-sales list, the Fill panel goes in before the Bottom button, so
        // the button keeps its own strip.
        Controls.Add(panel); Controls.Add(open); AcceptButton = open;
        _registers.DataSource = registers.ToList();
        _registers.DisplayMember = nameof(ErpCashRegisterType.Name);
        _registers.ValueMember = nameof(ErpCashRegisterType.Id);
        // SelectedValue matches by Id through ValueMember. A preferredId of zero or less leaves
        // the default first selection.
        if (preferredId > 0) _registers.SelectedValue = preferredId;
    }

    internal ErpCashRegisterType? SelectedRegister => _registers.SelectedItem as ErpCashRegisterType;
    internal decimal OpeningBalance => _opening.Value;
}
