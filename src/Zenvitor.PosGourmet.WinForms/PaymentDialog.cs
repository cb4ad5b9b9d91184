/*
 * Takes payment for a sale: the document type, the customer (searched in the ERP), the amount
 * received per payment method with the change due, and whether the document goes by WhatsApp
 * (offered when the ERP's WhatsApp gateway is active). Confirming builds a complete
 * CloseAccountRequest; an amount that does not settle a document paid at the till is refused with
 * a message and the dialog stays open. The customer pays the total less any co-payment; the sale
 * service and the fiscal writer validate the request again. The hotel, payment terminal, room
 * charge, WhatsApp service, user and permissions are handed in for the restaurant's payment; the
 * counter's needs none of them.
 */
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public sealed class PaymentDialog : Form
{
    private readonly Account _account;
    private readonly AccessErpCustomerManager _customers;
    private readonly PaymentVisualPalette _palette;
    private readonly decimal _due;
    private readonly ComboBox _documents = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Documento", DisplayMember = nameof(SalesDocumentType.DisplayName), Width = 380 };
    private readonly Label _customer = new() { AutoSize = false, Size = new Size(380, 52) };
    private readonly TextBox _search = new() { AccessibleName = "Procurar cliente", Width = 260 };
    private readonly ComboBox _found = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Clientes encontrados", DisplayMember = nameof(ErpCustomer.Name), Width = 380 };
    private readonly CheckBox _whatsApp = new() { Text = "Enviar o documento por WhatsApp", AutoSize = true };
    private readonly List<(PaymentMethod Method, NumericUpDown Amount)> _amounts = [];
    private readonly Label _received = new() { AutoSize = false, Size = new Size(360, 30) };
    private readonly Label _change = new() { AutoSize = false, Size = new Size(360, 40), Font = new Font("Segoe UI Semibold", 16F) };
    private ErpCustomer _chosen;

    public PaymentDialog(Account account, DiningTable table, IReadOnlyList<SalesDocumentType> documentTypes, IReadOnlyList<PaymentMethod> paymentMethods,
        AccessErpCustomerManager customers, AccessErpHotelReader hotel, ErpSerialDeviceSettings paymentTerminal, AccessErpPosSettingsManager erpSettings,
        bool chargeToRoom, ZenvitorWhatsAppService whatsApp, ErpUserSession user, ErpPosPermissionMap permissions, string unitLabel, PaymentVisualPalette palette)
    {
        _account = account;
        _customers = customers;
        _palette = palette;
        _due = Math.Max(0m, account.Total - (account.Participation?.Amount ?? 0m));
        _chosen = new(account.CustomerId, "", account.CustomerName, account.CustomerTaxId, account.CustomerPhone);
        Theme.Ignore(this);
        Text = "Pagamento";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = ResponsiveLayout.DialogSize(860, 560);
        Font = new Font("Segoe UI", 11F);
        Style(this, PaymentVisualRole.Background);

        var header = Style(new Panel { Dock = DockStyle.Top, Height = 76, Padding = new Padding(16, 0, 16, 0) }, PaymentVisualRole.Brand);
        header.Controls.Add(Style(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = $"PAGAMENTO · {unitLabel.ToUpperInvariant()} #{account.Number:0000} · {table.Name}" }, PaymentVisualRole.Brand));
        header.Controls.Add(Style(new Label { Dock = DockStyle.Right, Width = 320, TextAlign = ContentAlignment.MiddleRight, Text = $"{_due:N2} Kz", Font = new Font("Segoe UI Semibold", 22F) }, PaymentVisualRole.Total));

        var left = Column();
        var find = Button("PROCURAR", PaymentVisualRole.Secondary, 110, 34);
        find.Click += (_, _) => Find();
        foreach (Control input in new Control[] { _documents, _search, _found }) Style(input, PaymentVisualRole.Surface);
        Style(_whatsApp, PaymentVisualRole.Secondary);
        left.Controls.AddRange([Caption("Documento"), _documents, Caption("Cliente"), _customer, Row(_search, find), _found, _whatsApp]);
        var right = Column();
        right.Controls.Add(Caption("Valor recebido"));
        foreach (var method in paymentMethods)
        {
            var amount = Style(new NumericUpDown { DecimalPlaces = 2, Maximum = 999999999999M, ThousandsSeparator = true, Width = 200, AccessibleName = method.DisplayName }, PaymentVisualRole.Surface);
            amount.ValueChanged += (_, _) => RefreshChange();
            _amounts.Add((method, amount));
            right.Controls.Add(Row(Style(new Label { Text = method.DisplayName, AutoSize = false, Size = new Size(150, 30), TextAlign = ContentAlignment.MiddleLeft }, PaymentVisualRole.Secondary), amount));
        }
        right.Controls.AddRange([_received, _change]);
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        body.Controls.Add(left, 0, 0);
        body.Controls.Add(right, 1, 0);

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 72, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 8) };
        var confirm = Button("CONFIRMAR", PaymentVisualRole.Primary, 180, 52);
        confirm.Click += (_, _) => Confirm();
        var cancel = Button("CANCELAR", PaymentVisualRole.Danger, 150, 52);
        cancel.DialogResult = DialogResult.Cancel;
        var exact = Button("VALOR EXACTO", PaymentVisualRole.Secondary, 180, 52);
        // The exact amount goes to the first method (cash) and clears the others.
        exact.Click += (_, _) => _amounts.ForEach(pair => pair.Amount.Value = pair == _amounts[0] ? _due : 0m);
        footer.Controls.AddRange([confirm, cancel, exact]);
        Controls.AddRange([body, footer, header]);
        AcceptButton = confirm;
        CancelButton = cancel;

        _documents.Items.AddRange(documentTypes.ToArray());
        _documents.SelectedItem = documentTypes.FirstOrDefault(type => type.Id == account.SalesDocumentTypeId) ?? documentTypes.FirstOrDefault();
        _found.SelectedIndexChanged += (_, _) =>
        {
            if (_found.SelectedItem is ErpCustomer customer) _chosen = customer;
            RefreshCustomer();
        };
        _whatsApp.Enabled = erpSettings.Read().WhatsApp.Enabled;
        if (_amounts.Count > 0) _amounts[0].Amount.Value = _due;
        RefreshCustomer();
        RefreshChange();
    }

    /// <summary>Set when the payment is confirmed; null after a cancel.</summary>
    public CloseAccountRequest? Request { get; private set; }

    private void Find()
    {
        try
        {
            _found.Items.Clear();
            _found.Items.AddRange(_customers.Search(_search.Text, 50).ToArray());
            if (_found.Items.Count == 0) PosMessageBox.Show(this, "Nenhum cliente encontrado.", "Cliente");
            else _found.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            AppDiagnostics.Log(ex, "Pesquisa de clientes no pagamento");
            PosMessageBox.Show(this, ex.Message, "Cliente", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void RefreshCustomer() =>
        _customer.Text = $"{_chosen.Name}\nNIF {_chosen.TaxId}" + (_chosen.Phone.Length > 0 ? " · Tel. " + _chosen.Phone : "");

    private void RefreshChange()
    {
        var received = _amounts.Sum(pair => pair.Amount.Value);
        _received.Text = $"Recebido  {received:N2} Kz";
        _change.Text = received >= _due ? $"TROCO  {received - _due:N2} Kz" : $"EM FALTA  {_due - received:N2} Kz";
        _change.ForeColor = received >= _due ? _palette.Positive : _palette.Danger;
    }

    private void Confirm()
    {
        try
        {
            var document = _documents.SelectedItem as SalesDocumentType ?? throw new InvalidOperationException("Seleccione o documento.");
            var settlement = new PaymentSettlement { DocumentTotal = _due };
            // A document not paid at the till carries only its total.
            if (document.PaymentRequired)
                foreach (var (method, amount) in _amounts.Where(pair => pair.Amount.Value > 0))
                    settlement.Add(method, amount.Value);
            settlement.Validate(document.PaymentRequired);
            var sameCustomer = _chosen.Id == _account.CustomerId;
            Request = new CloseAccountRequest
            {
                CustomerId = _chosen.Id, CustomerName = _chosen.Name, CustomerTaxId = _chosen.TaxId,
                CustomerTaxCountryCode = sameCustomer ? _account.CustomerTaxCountryCode : "AO", CustomerPhone = _chosen.Phone,
                SalesDocumentTypeId = document.Id, Settlement = settlement, SendByWhatsApp = _whatsApp.Enabled && _whatsApp.Checked
            };
            DialogResult = DialogResult.OK;
        }
        catch (InvalidOperationException ex)
        {
            PosMessageBox.Show(this, ex.Message, "Pagamento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private T Style<T>(T control, PaymentVisualRole role) where T : Control
    {
        (control.BackColor, control.ForeColor) = role switch
        {
            PaymentVisualRole.Background => (_palette.Background, _palette.TextPrimary),
            PaymentVisualRole.Surface => (_palette.Surface, _palette.TextPrimary),
            PaymentVisualRole.Secondary => (_palette.Background, _palette.TextSecondary),
            PaymentVisualRole.Primary => (_palette.Positive, Color.White),
            PaymentVisualRole.Danger => (_palette.Danger, Color.White),
            _ => (_palette.Brand, _palette.BrandText)
        };
        return control;
    }

    private Button Button(string text, PaymentVisualRole role, int width, int height)
    {
        var button = Style(Theme.Button(text, Color.Empty, height), role);
        button.Width = width;
        button.FlatAppearance.BorderColor = _palette.Border;
        return button;
    }

    private Label Caption(string text) =>
        Style(new Label { Text = text, AutoSize = true, Margin = new Padding(3, 10, 3, 2), Font = new Font("Segoe UI Semibold", 10F) }, PaymentVisualRole.Secondary);

    private static FlowLayoutPanel Column() => new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(controls);
        return row;
    }
}
