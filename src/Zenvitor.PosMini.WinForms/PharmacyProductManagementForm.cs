/*
 * Lists, finds, creates and edits the ERP's products (code, names, reference, barcode, unit, VAT,
 * the sub-unit's price, stock flags); stock is shown, never edited. Given the pharmacy store, it
 * also edits each product's pharmacy profile, saved beside the product. Editing needs the article
 * "edit" permission or catalogue management; Changed tells the caller to reload its catalogue.
 */
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosMini.WinForms;

/// <summary>
/// Shown lists the products through Find, which fills the grid and loads the chosen row into the
/// side editor through Edit. Clicking another row also calls Edit. _id holds the id of the product
/// now in the editor and is the id Save writes under. An id of 0 comes from the blank record of
/// NOVO ARTIGO. Save stores the product, then its pharmacy profile under the id returned, and calls
/// Find with that id so the saved row is listed and selected again. Try wraps every action the user
/// starts, so an ERP or validation error becomes a message instead of closing the form.
/// </summary>
internal sealed class PharmacyProductManagementForm : Form
{
    private readonly AccessErpProductManager _products;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, MultiSelect = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White };
    private readonly TextBox _search = new() { Dock = DockStyle.Top, AccessibleName = "Pesquisar", Font = new Font("Segoe UI", 12F) };
    private readonly TableLayoutPanel _editor = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
    private readonly TextBox _code = new(), _name = new(), _secondary = new(), _reference = new(), _barcode = new(), _unit = new(), _stock = new() { ReadOnly = true };
    private readonly ComboBox _vat = new() { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(ErpVatRate.Description) };
    private readonly NumericUpDown _price = new() { DecimalPlaces = 2, Maximum = 999999999, ThousandsSeparator = true };
    private readonly CheckBox _movesStock = new() { Text = "Movimenta stock" }, _discontinued = new() { Text = "Descontinuado" };
    private readonly PharmacyDataStore? _pharmacy;
    private readonly TextBox _ingredient = new(), _dosage = new(), _presentation = new(), _generic = new(), _medicalAct = new();
    private readonly CheckBox _prescription = new() { Text = "Sujeito a receita médica" };
    /// <summary>
    /// Id of the product in the editor; set to -1 while the grid is rebuilt so that no row matches
    /// it.
    /// </summary>
    private int _id;

    internal PharmacyProductManagementForm(ZenvitorErpConfiguration configuration, AccessErpProductManager productManager, ErpUserSession user, ErpPosPermissionMap permissions, int productId = 0, PharmacyDataStore? pharmacy = null)
    {
        _products = productManager;
        _pharmacy = pharmacy;
        Text = "Gestão de artigos · " + configuration.DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1120, 640);
        BackColor = Ui.Background;
        Font = new Font("Segoe UI", 10F);
        foreach (var column in new[] { "Código", "Designação", "Preço", "Stock" }) _grid.Columns.Add(column, column);
        // The default fill weight is 100, so the name column takes 280 parts of the width against
        // 100 for each other column.
        _grid.Columns[1].FillWeight = 280;
        _editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        _editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var fields = new (string, Control)[] { ("Código", _code), ("Designação", _name), ("Nome secundário", _secondary), ("Referência", _reference), ("Código de barras", _barcode), ("Unidade", _unit), ("IVA", _vat), ("Preço (Kz)", _price), ("Stock", _stock), ("", _movesStock), ("", _discontinued) };
        if (pharmacy is not null)
            fields = [.. fields, ("Substância activa", _ingredient), ("Dosagem", _dosage), ("Apresentação", _presentation), ("Genérico alternativo", _generic), ("Acto médico ADV", _medicalAct), ("", _prescription)];
        foreach (var (label, input) in fields)
        {
            // Check boxes get an empty label, so their own text serves as their accessible name.
            input.AccessibleName = input is CheckBox box ? box.Text : label;
            input.Dock = DockStyle.Fill;
            _editor.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            _editor.Controls.Add(input);
        }
        _vat.Items.AddRange(productManager.ReadVatRates().ToArray());

        var canEdit = permissions.AllowsArticle("edit") || user.CanManageCatalog;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = Ui.Button("FECHAR", Ui.Muted, 46);
        close.Click += (_, _) => Close();
        buttons.Controls.Add(close);
        if (canEdit)
        {
            var save = Ui.Button("GUARDAR", Ui.Green, 46);
            var add = Ui.Button("NOVO ARTIGO", Ui.Orange, 46);
            save.Width = add.Width = close.Width = 150;
            save.Click += (_, _) => Try(Save);
            // A blank record with id 0, unit "UN", stock movement on and not discontinued; nothing
            // is stored until GUARDAR.
            add.Click += (_, _) => Edit(new(0, "", "", "", "", "", "UN", 0, 0m, 0m, true, false));
            buttons.Controls.Add(save);
            buttons.Controls.Add(add);
        }
        else foreach (Control input in _editor.Controls) input.Enabled = input is Label;

        _search.TextChanged += (_, _) => Try(() => Find(0));
        // Edit runs only when the selected row holds a different product from the one already
        // loaded.
        _grid.SelectionChanged += (_, _) => { if (_grid.CurrentRow?.Tag is ErpProduct product && product.Id != _id) Edit(product); };
        Controls.Add(_grid);
        Controls.Add(_search);
        // Only as tall as its rows, inside the side panel: a filled table stretches its last row.
        var side = new Panel { Dock = DockStyle.Right, Width = 460, AutoScroll = true };
        side.Controls.Add(_editor);
        Controls.Add(side);
        Controls.Add(buttons);
        // Docking is applied from the back of the z-order, so bringing the filled grid to the
        // front lets it take only the space left by the search box, side panel and buttons.
        _grid.BringToFront();
        // Listed once shown: the grid picks its first row when it is first laid out.
        Shown += (_, _) => Try(() => Find(productId));
    }

    /// <summary>True once a product was saved.</summary>
    internal bool Changed { get; private set; }

    /// <summary>Lists the products the search finds and selects the given one, reading it when the list does not hold it.</summary>
    private void Find(int selectId)
    {
        var found = _products.Search(_search.Text).ToList();
        // Keeps a product the search text filters out visible. Example: the search finds 3
        // products, none with id 57, so 57 is read and listed first, giving 4 rows.
        if (selectId > 0 && found.All(product => product.Id != selectId)) found.Insert(0, _products.Read(selectId));
        // Any selection change while the rows are cleared and added reloads the editor, because no
        // product has id -1.
        _id = -1;
        _grid.Rows.Clear();
        foreach (var product in found)
            _grid.Rows[_grid.Rows.Add(product.Code, product.Name, $"{product.Price:N2}", $"{product.Stock:0.###}")].Tag = product;
        // Prefers the row of selectId and otherwise falls back to the first row. The return below
        // leaves the editor unchanged when nothing is listed.
        var row = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(value => ((ErpProduct)value.Tag).Id == selectId) ?? _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault();
        if (row is null) return;
        _grid.CurrentCell = row.Cells[0];
        Edit((ErpProduct)row.Tag);
    }

    private void Edit(ErpProduct product)
    {
        _id = product.Id;
        (_code.Text, _name.Text, _secondary.Text, _reference.Text, _barcode.Text, _unit.Text) = (product.Code, product.Name, product.SecondaryName, product.Reference, product.Barcode, product.Unit);
        // No matching rate gives null, which clears the VAT selection.
        _vat.SelectedItem = _vat.Items.Cast<ErpVatRate>().FirstOrDefault(rate => rate.Id == product.VatId);
        // NumericUpDown rejects values outside its range, so a negative price shows as 0 and a
        // larger one as 999999999.
        _price.Value = Math.Clamp(product.Price, 0m, _price.Maximum);
        _stock.Text = $"{product.Stock:0.###}";
        (_movesStock.Checked, _discontinued.Checked) = (product.MovesStock, product.Discontinued);
        if (_pharmacy is null) return;
        // A product without a profile shows the defaults of an empty one.
        var profile = _pharmacy.Product(product.Id) ?? new PharmacyProductProfile();
        (_ingredient.Text, _dosage.Text, _presentation.Text, _generic.Text, _medicalAct.Text, _prescription.Checked) =
            (profile.ActiveIngredient, profile.Dosage, profile.Presentation, profile.GenericAlternative, profile.MedicalActCode, profile.RequiresPrescription);
    }

    private void Save()
    {
        // With no VAT rate selected, 0 is sent as its id.
        var id = _products.Save(new(_id, _code.Text, _name.Text, _secondary.Text, _reference.Text, _barcode.Text, _unit.Text,
            (_vat.SelectedItem as ErpVatRate)?.Id ?? 0, _price.Value, 0m, _movesStock.Checked, _discontinued.Checked));
        // Uses the id returned by Save, so a product saved from the blank record gets its profile
        // under its new id.
        _pharmacy?.SaveProduct(new PharmacyProductProfile { ProductId = id, ActiveIngredient = _ingredient.Text.Trim(), Dosage = _dosage.Text.Trim(), Presentation = _presentation.Text.Trim(),
            GenericAlternative = _generic.Text.Trim(), MedicalActCode = _medicalAct.Text.Trim(), RequiresPrescription = _prescription.Checked });
        Changed = true;
        // Relists with the current search text and reselects the saved product, even when the
        // search does not find it.
        Find(id);
    }

    private void Try(Action action)
    {
        try { action(); }
        catch (Exception exception) when (exception is InvalidOperationException or System.Data.Odbc.OdbcException) { MiniMessage.Error(this, exception.Message); }
    }
}
