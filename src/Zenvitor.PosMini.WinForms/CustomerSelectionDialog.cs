/*
 * Two modal pickers used during a sale, each returning its choice through a property once
 * DialogResult is OK. DocumentTypeSelectionDialog offers the sales document types it is given,
 * preselecting one by id. CustomerSelectionDialog queries the ERP customer manager with the typed
 * text, both when it first appears and on demand, and lists up to 200 matches. Both only accept
 * when something is actually selected.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosMini.WinForms;

internal sealed class DocumentTypeSelectionDialog : Form
{
    private readonly ComboBox _documents = new()
    {
        Dock = DockStyle.Fill,
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new Font("Segoe UI", 13F)
    };

    internal DocumentTypeSelectionDialog(IReadOnlyList<SalesDocumentType> documents, int selectedId, PosThemeManager theme)
    {
        Text = "Tipo de documento";
        Width = 680;
        Height = 300;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(28),
            ColumnCount = 2,
            RowCount = 4
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var title = new Label
        {
            Text = "DOCUMENTO DA VENDA",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI Semibold", 18F),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var detail = new Label
        {
            Text = "Tipo autorizado para este operador",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10F),
            TextAlign = ContentAlignment.MiddleLeft
        };
        layout.Controls.Add(title, 0, 0);
        layout.SetColumnSpan(title, 2);
        layout.Controls.Add(detail, 0, 1);
        layout.SetColumnSpan(detail, 2);
        layout.Controls.Add(_documents, 0, 2);
        layout.SetColumnSpan(_documents, 2);
        // The key hints on the buttons are only labels. Esc is handled by the form's KeyDown
        // below.
        var cancel = new PosActionButton("Cancelar", "close", "Esc") { Dock = DockStyle.Fill, Margin = new Padding(0, 16, 6, 0) };
        var accept = new PosActionButton("Aplicar documento", "fiscal", "Enter") { Dock = DockStyle.Fill, Margin = new Padding(6, 16, 0, 0) };
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        // Setting DialogResult closes a modal dialog, so this stays open until an item is
        // selected.
        accept.Click += (_, _) => { if (SelectedDocument is not null) DialogResult = DialogResult.OK; };
        layout.Controls.Add(cancel, 0, 3);
        layout.Controls.Add(accept, 1, 3);
        Controls.Add(layout);
        // Binds a copy of the list. DisplayName supplies the text shown in the drop-down.
        _documents.DataSource = documents.ToList();
        _documents.DisplayMember = nameof(SalesDocumentType.DisplayName);
        // With no matching id, the first entry is preselected, so the list must not be empty.
        _documents.SelectedItem = documents.FirstOrDefault(value => value.Id == selectedId) ?? documents[0];
        theme.Register(layout, PosThemeRole.Background);
        theme.Register(title, PosThemeRole.Default);
        theme.Register(detail, PosThemeRole.SecondaryText);
        theme.Register(cancel, PosThemeRole.Surface);
        theme.Register(accept, PosThemeRole.PrimaryAction);
        // Controls are registered with the theme before Apply, so the registered roles take effect
        // on the first paint.
        theme.Apply(this);
        // KeyPreview lets Esc cancel even while the combo box has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
    }

    internal SalesDocumentType? SelectedDocument => _documents.SelectedItem as SalesDocumentType;
}

internal sealed class CustomerSelectionDialog : Form
{
    private readonly AccessErpCustomerManager _manager;
    private readonly TextBox _search = new() { Dock = DockStyle.Top, Height = 42, PlaceholderText = "NIF, código ou nome do cliente" };
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F) };

    internal CustomerSelectionDialog(AccessErpCustomerManager manager)
    {
        _manager = manager;
        Text = "Seleccionar cliente";
        Width = 780;
        Height = 570;
        StartPosition = FormStartPosition.CenterParent;

        var search = Ui.Button("PESQUISAR", Ui.NavySoft, 52);
        search.Dock = DockStyle.Top;
        search.Click += (_, _) => LoadCustomers();
        var accept = Ui.Button("SELECCIONAR", Ui.Green, 52);
        accept.Dock = DockStyle.Bottom;
        accept.Click += (_, _) => Confirm();
        // Docking is laid out from the last added control back to the first. The bottom button and
        // the search box go first, the search button sits under the box, and the list, added
        // first, fills the space left.
        Controls.Add(_list);
        Controls.Add(search);
        Controls.Add(_search);
        Controls.Add(accept);
        // Enter runs a search instead of accepting a selection.
        AcceptButton = search;
        _list.DoubleClick += (_, _) => Confirm();
        // Runs once on Shown with whatever is in the box, usually empty, so a first list appears
        // without a click.
        Shown += (_, _) => LoadCustomers();
    }

    internal ErpCustomer? SelectedCustomer => (_list.SelectedItem as CustomerChoice)?.Customer;

    private void LoadCustomers()
    {
        try
        {
            // Replacing the DataSource rebuilds the list and its selection. The second argument
            // asks for at most 200 customers.
            _list.DataSource = _manager.Search(_search.Text, 200).Select(value => new CustomerChoice(value)).ToList();
        }
        catch (Exception ex)
        {
            // On failure the message is shown and the previous list is left in place.
            MiniMessage.Error(this, ex.Message);
        }
    }

    private void Confirm()
    {
        if (SelectedCustomer is null) return;
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Wraps a customer so the ListBox shows a formatted line. The code is left-aligned in 12
    /// characters, so code C1 is followed by ten spaces.
    /// </summary>
    private sealed record CustomerChoice(ErpCustomer Customer)
    {
        public override string ToString() => $"{Customer.Code,-12}  {Customer.Name}  ·  NIF {Customer.TaxId}";
    }
}
