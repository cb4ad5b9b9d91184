/*
 * Checks shared till UI pieces: the wait overlay's threading and error handling, the on-screen
 * keypad's OK and cancel results, the per-profile theme preference, and the login form's refusal
 * and sign-in. Dialogs are driven from a WinForms timer or the Shown event, which run inside the
 * dialog's own message loop. Controls are found by walking the control tree with Find, All and
 * Buttons.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Xunit;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.Tests;

public class SharedUiTests
{
    [Fact]
    public void WaitOverlayReturnsTheWorksValueOrRethrowsItsException()
    {
        var uiThread = Environment.CurrentManagedThreadId;
        var bounds = new Rectangle(0, 0, 320, 200);

        // A thread id different from the caller's shows the work ran on another thread; its
        // exception is rethrown to the caller with the same message.
        Assert.NotEqual(uiThread, PosWaitOverlay.RunStartup(bounds, "A carregar…", () => Environment.CurrentManagedThreadId));
        var error = Assert.Throws<InvalidOperationException>(() =>
            PosWaitOverlay.RunStartup<int>(bounds, "A carregar…", () => throw new InvalidOperationException("falhou")));
        Assert.Equal("falhou", error.Message);
    }

    [Theory]
    [InlineData("OK", true, 12.5)]
    [InlineData("CANCELAR", false, 3)]
    public void KeypadReturnsTheTypedNumberOrNothingOnCancel(string finalKey, bool accepted, double expected)
    {
        using var input = new NumericUpDown { DecimalPlaces = 2, Maximum = 1000, Value = 3 };
        // The separator key comes from the current culture, so "12", the separator and "5" read as
        // 12.5 under any culture.
        var separator = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The timer waits for the keypad to open and stops so the keys are pressed only once,
            // then clicks 1, 2, the separator, 5 and the final key.
            if (Application.OpenForms.OfType<VirtualKeyboardForm>().FirstOrDefault() is not { } keypad) return;
            timer.Stop();
            foreach (var key in new[] { "1", "2", separator, "5", finalKey })
                Buttons(keypad).First(button => button.Text == key).PerformClick();
        };
        timer.Start();

        Assert.Equal(accepted, VirtualKeyboardForm.EditNumber(null, input, out var value));
        // OK writes 12.5 into the control; CANCELAR leaves its starting value of 3.
        Assert.Equal((decimal)expected, input.Value);
        if (accepted) Assert.Equal(12.5m, value);
    }

    [Fact]
    public void ThemePreferenceIsSavedAndLoaded()
    {
        var profile = "Teste " + Guid.NewGuid().ToString("N");
        var other = "Teste " + Guid.NewGuid().ToString("N");
        try
        {
            // Dark mode is set under one profile; a second profile then loads as light, and the
            // first loads as dark again, so the preference is kept per profile.
            Theme.UseProductProfile(profile);
            Theme.SetRuntimeMode(true);
            Theme.UseProductProfile(other);
            Theme.LoadPreference();
            Assert.False(Theme.IsDark);
            Theme.UseProductProfile(profile);
            Theme.LoadPreference();
            Assert.True(Theme.IsDark);
        }
        finally
        {
            // Deletes the first profile's folder and returns to the Zenvitor profile, so later
            // tests see its preference.
            Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", profile), true);
            Theme.UseProductProfile("Zenvitor");
            Theme.LoadPreference();
        }
    }

    /// <summary>The control of that type whose accessible name or text is the given one.</summary>
    internal static T Find<T>(Control root, string name) where T : Control =>
        All(root).OfType<T>().First(control => control.AccessibleName == name || control.Text == name);

    /// <summary>
    /// Pre-order walk in which each child comes before its own descendants, so Find returns the
    /// first match in that order; First throws when nothing matches.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Looks inside other containers but never inside a button.
    /// </summary>
    private static IEnumerable<Button> Buttons(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => child is Button button ? [button] : Buttons(child));
}

[Collection(ErpTestDatabase.Collection)]
public class LoginFormTests
{
    [Fact]
    public void SignsASeededUserInAndRefusesAWrongPassword()
    {
        ErpTestDatabase.Create();
        // Signs in as user ana: password 4321 is refused with a message on the Mensagem label and
        // no session, then 1234 closes the form with OK and session id 3.
        using var login = new LoginForm([new ZenvitorErpCompany(1, "Farmácia Central")], 1, "POS FARMÁCIA", _ => { });
        var refusal = "";
        login.Shown += (_, _) =>
        {
            SharedUiTests.Find<TextBox>(login, "Utilizador").Text = "ana";
            SharedUiTests.Find<TextBox>(login, "Palavra-passe").Text = "4321";
            SharedUiTests.Find<Button>(login, "ENTRAR").PerformClick();
            refusal = SharedUiTests.Find<Label>(login, "Mensagem").Text;
            Assert.Null(login.Session);
            SharedUiTests.Find<TextBox>(login, "Palavra-passe").Text = "1234";
            SharedUiTests.Find<Button>(login, "ENTRAR").PerformClick();
        };

        Assert.Equal(DialogResult.OK, login.ShowDialog());
        Assert.Equal("Utilizador ou palavra-passe inválidos.", refusal);
        Assert.Equal((1, "ana", 3), (login.Configuration!.CompanyId, login.Session!.LoginName, login.Session.Id));
    }
}
