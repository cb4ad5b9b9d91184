/*
 * Drives the back-office WinForms screens and dialogs through the FormDriver helpers, finding
 * controls by their captions and clicking buttons, against an ERP database that
 * ErpTestDatabase.Create builds afresh for each test. Sale builds a PosService over its own
 * temporary JSON file and seeds it with products. Sell issues a fixed fiscal document straight
 * through the fiscal writer, so a screen has a sale to show, count or credit. Each test then
 * checks two things: what an operator would read on labels and grids, and what the ERP or the
 * PosService holds afterwards.
 */
using System.Windows.Forms;
using Xunit;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using static Zenvitor.Tests.FormDriver;

namespace Zenvitor.Tests;

/// <summary>The back-office screens driven as an operator would, against the stand-in ERP.</summary>
[Collection(ErpTestDatabase.Collection)]
public class BackOfficeTests
{
    /// <summary>
    /// Signs in with the admin login. The returned session is what the fiscal writer, the forms and
    /// the permission reader act under.
    /// </summary>
    private static ErpUserSession Admin(ZenvitorErpConfiguration configuration) =>
        new AccessErpUserAuthenticator(configuration).Authenticate("admin", "admin2024");

    private static PosService Sale(params Product[] products)
    {
        // A fresh Guid in the file name gives each PosService its own JSON store in the temp
        // folder, so no test sees another test's tickets.
        var sale = new PosService(new JsonPosRepository(Path.Combine(Path.GetTempPath(), $"zenvitor-{Guid.NewGuid():N}.json"), false));
        sale.ReplaceProducts(products);
        return sale;
    }

    /// <summary>Two boxes of paracetamol (1 700 Kz) paid with 2 000 Kz in cash, issued on the shift (behind the licence check).</summary>
    private static ErpFiscalIssueResult Sell(ZenvitorErpConfiguration configuration, ErpUserSession user, int shiftId)
    {
        // The document total is the line's 2 × 850 = 1700. Paying 2000 in cash leaves 300 change,
        // so only 1700 of the payment stays in the drawer.
        var settlement = new PaymentSettlement { DocumentTotal = 1700m };
        settlement.Add(new PaymentMethod { Id = 1, DisplayName = "Numerário" }, 2000m);
        var account = new Account { Id = Guid.NewGuid(), ShiftId = shiftId, Lines = [new() { Id = Guid.NewGuid(), ProductId = 1, Code = "MED-001", Description = "Paracetamol", Unit = "CX", Quantity = 2m, UnitGrossPrice = 850m }] };
        // The account's ShiftId decides which shift the document is booked on. The dashboard test
        // passes 0 rather than an opened shift.
        return new AccessErpFiscalDocumentWriter(configuration).Issue(account, new() { CustomerName = "Consumidor final", SalesDocumentTypeId = -102, Settlement = settlement },
            new SalesDocumentType { Id = -102, Code = "FR" }, new DiningTable(), user);
    }

    /// <summary>
    /// Worked example: an opening float of 5000 plus the 1700 sale means 6700 expected in the
    /// drawer. Counting 6650 at closing must therefore report a difference of -50.
    /// </summary>
    [Fact]
    public void ShiftIsOpenedAndClosedWithTheDifferenceToTheDrawer()
    {
        var configuration = ErpTestDatabase.Create();
        var user = Admin(configuration);
        var operations = new AccessErpOperationsManager(configuration);
        using var form = new ShiftManagementForm(operations, user, new ZenvitorWhatsAppService(configuration), new AccessErpPosSettingsManager(configuration),
            new AccessErpPosPermissionReader(configuration).Read(user), Sale());
        form.Show();
        Input<NumericUpDown>(form, "Valor").Value = 5000m;
        Click(form, "ABRIR TURNO");
        // The sale is booked on the shift the form has just opened, whose id is read back from the
        // operations manager.
        Sell(configuration, user, operations.ReadOpenShiftForSales(false)!.Id);
        Input<NumericUpDown>(form, "Valor").Value = 6650m;
        Click(form, "FECHAR TURNO");

        // The expected amount is formatted with N2 in the current culture, so the text matches the
        // closing label whatever separators that culture uses.
        Assert.Contains($"Diferença: {-50m:N2} Kz", All(form).OfType<Label>().Select(label => label.Text).Single(text => text.StartsWith("Fecho")));
        // After closing, no shift is open for sales and the form offers to open one again.
        Assert.Null(operations.ReadOpenShiftForSales(false));
        Assert.True(All(form).OfType<Button>().Single(button => button.Text == "ABRIR TURNO").Visible);
    }

    [Fact]
    public void DashboardCreditsTheChosenDocument()
    {
        var configuration = ErpTestDatabase.Create();
        var user = Admin(configuration);
        var sold = Sell(configuration, user, 0);
        var permissions = new AccessErpPosPermissionReader(configuration);
        using var form = new DashboardForm(new AccessErpReportReader(configuration), user, new ZenvitorWhatsAppService(configuration), new AccessErpCreditNoteManager(configuration),
            new AccessErpPosSettingsManager(configuration), new AccessErpOperationsManager(configuration), new AccessErpDocumentOperationsManager(configuration),
            new AccessErpCustomerManager(configuration), new AccessErpFiscalDocumentWriter(configuration), permissions,
            permissions.Read(user), Sale(), false, false, _ => { });
        form.Show();
        var documents = All(form).OfType<DataGridView>().Single();
        // Selecting the first row picks the document that IssueCreditNote credits; in a fresh
        // database that is the FR issued just above.
        documents.CurrentCell = documents.Rows[0].Cells[0];
        form.IssueCreditNote();

        // The new NC is listed above the FR it credits, and the two cancel out to a total of 0 in
        // the sales summary.
        Assert.Equal(["NC", "FR"], documents.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[1].Value));
        Assert.Contains($"Documentos: 2 · total {0m:N2} Kz", All(form).OfType<Label>().Single(label => label.Text.StartsWith("VENDAS")).Text);
        // Once fully credited, the FR has no creditable lines left, so asking for them throws.
        Assert.Throws<InvalidOperationException>(() => new AccessErpCreditNoteManager(configuration).ReadCreditableLines(sold.DocumentId));
    }

    [Fact]
    public void PosOptionsAreSavedAndReadBack()
    {
        var configuration = ErpTestDatabase.Create();
        var erp = new AccessErpPosSettingsManager(configuration);
        // The tick count puts the company number somewhere from 90000 to 90999, keeping this run's
        // customer display settings folder apart from those of other runs.
        var company = 90000 + Environment.TickCount % 1000;
        var display = new CustomerDisplaySettingsManager(company);
        var tillSettingsOpened = false;
        // The callback records that the till configuration button really opened its settings.
        using var form = new PosSettingsForm(erp, display, false, true, () => tillSettingsOpened = true, "OPÇÕES POS");
        form.Show();
        Input<ComboBox>(form, "Porta · Leitor de códigos").Text = "/dev/pts/9";
        Input<CheckBox>(form, "WhatsApp").Checked = true;
        Input<TextBox>(form, "Endereço do WhatsApp").Text = "http://127.0.0.1:5090/";
        Input<CheckBox>(form, "Visor do cliente").Checked = true;
        Click(form, "CONFIGURAÇÃO DO POSTO");
        Click(form, "GUARDAR");

        var saved = erp.Read();
        var displayOn = display.Read().Enabled;
        // The settings folder is deleted before the assertions, so it is removed even when one of
        // them fails.
        Directory.Delete(Path.Combine(Path.GetDirectoryName(AppDiagnostics.LogFile)!, $"empresa-{company}"), true);
        // The sales document id is expected to keep the database's -102, because the form changes
        // no field for it.
        Assert.Equal(("/dev/pts/9", true, "http://127.0.0.1:5090/", -102), (saved.Scanner.PortName, saved.WhatsApp.Enabled, saved.WhatsApp.GatewayUrl, saved.SalesDocumentId));
        Assert.True(displayOn);
        Assert.True(tillSettingsOpened);
    }

    [Fact]
    public void PriceLevelIsAppliedToTheChosenLine()
    {
        var configuration = ErpTestDatabase.Create();
        var sale = Sale(new Product { Id = 1, Code = "MED-001", Name = "Paracetamol", Unit = "CX", GrossPrice = 850m }, new Product { Id = 2, Code = "MED-002", Name = "Ibuprofeno", Unit = "CX", GrossPrice = 1250m });
        var account = sale.CreateAccount(1);
        // Lines[0] is product 2 (1 × 1250) and Lines[1] is product 1 (3 × 850), in the order they
        // were added.
        sale.AddProductQuantity(account.Id, 2, 1m);
        sale.AddProductQuantity(account.Id, 1, 3m);
        using var dialog = new AccountPriceListDialog(sale, new AccessErpPriceListManager(configuration), account, Admin(configuration), true);
        dialog.Show();
        var lines = All(dialog).OfType<DataGridView>().Single();
        // Row 1 of the grid is the paracetamol line, which is the one the chosen price level must
        // apply to.
        lines.CurrentCell = lines.Rows[1].Cells[0];
        Click(dialog, "PVP2");

        Assert.True(dialog.Changed);
        // PVP2 moves the line to unit BL with factor 0.5 at 450 each, so 3 × 450 = 1350. The other
        // line keeps level 1 and its price of 1250.
        Assert.Equal((450m, "BL", 0.5m, 2, 1350m), (account.Lines[1].UnitGrossPrice, account.Lines[1].Unit, account.Lines[1].UnitFactor, account.Lines[1].PriceLevel, account.Lines[1].Total));
        Assert.Equal((1250m, 1), (account.Lines[0].UnitGrossPrice, account.Lines[0].PriceLevel));
    }

    [Fact]
    public void ChosenModifierGoesOntoTheLineWithTheMandatoryOnes()
    {
        // Limão and Mel are optional; Copo has no IsOptional flag and so counts as mandatory.
        var tea = new Product { Id = 5, Code = "CHA", Name = "Chá", GrossPrice = 500m, Modifiers =
            [new() { Id = 1, Description = "Limão", Price = 50m, IsOptional = true }, new() { Id = 2, Description = "Mel", Price = 100m, IsOptional = true }, new() { Id = 3, Description = "Copo", Price = 10m }] };
        var sale = Sale(tea);
        var account = sale.CreateAccount(1);
        using var dialog = new ModifierSelectionDialog(tea);
        dialog.Show();
        // Only Mel is ticked, while Limão stays off.
        All(dialog).OfType<CheckBox>().Single(box => box.Text.StartsWith("Mel")).Checked = true;
        Click(dialog, "CONFIRMAR");
        sale.AddProductQuantity(account.Id, 5, 2m, dialog.SelectedModifierIds);

        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        // The signature joins modifier ids 2 (Mel) and 3 (Copo). Each tea then costs 500 + 100 +
        // 10 = 610, so two cost 1220.
        Assert.Equal(("2,3", 1220m), (account.Lines[0].ModifierSignature, account.Lines[0].Total));
    }
}
