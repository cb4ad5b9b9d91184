/*
 * Opens the product form for product 2 as the admin user, edits the name and price, saves with
 * GUARDAR, and reads the product back through the same manager to check the saved values and the
 * form's Changed flag.
 */
using System.Windows.Forms;
using Xunit;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.WinForms;
using static Zenvitor.Tests.FormDriver;

namespace Zenvitor.Tests;

/// <summary>Compiled once the program (Zenvitor.PosFarmacia) builds and the tests reference it.</summary>
[Collection(ErpTestDatabase.Collection)]
public class ProductManagementTests
{
    [Fact]
    public void ProductIsEditedAndReadBack()
    {
        var configuration = ErpTestDatabase.Create();
        var user = new AccessErpUserAuthenticator(configuration).Authenticate("admin", "admin2024");
        var products = new AccessErpProductManager(configuration);
        // The final 2 is the same id that Read(2) loads back below, and the form shows MED-002 as
        // its code.
        using var form = new PharmacyProductManagementForm(configuration, products, user, new AccessErpPosPermissionReader(configuration).Read(user), 2);
        form.Show();
        Assert.Equal("MED-002", Input<TextBox>(form, "Código").Text);
        Input<TextBox>(form, "Designação").Text = "Ibuprofeno 600 mg comprimidos";
        Input<NumericUpDown>(form, "Preço (Kz)").Value = 1500m;
        Click(form, "GUARDAR");

        var saved = products.Read(2);
        Assert.Equal(("Ibuprofeno 600 mg comprimidos", 1500m, "MED-002"), (saved.Name, saved.Price, saved.Code));
        Assert.True(form.Changed);
    }
}
