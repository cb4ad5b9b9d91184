using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Xunit;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.Tests;

public class SharedUiTests
{
    [Fact]
    public void WaitOverlayReturnsTheWorksValueOrRethrowsItsException()
    {
        var uiThread = Environment.CurrentManagedThreadId;
        var bounds = new Rectangle(0, 0, 320, 200);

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
        var separator = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<VirtualKeyboardForm>().FirstOrDefault() is not { } keypad) return;
            timer.Stop();
            foreach (var key in new[] { "1", "2", separator, "5", finalKey })
                Buttons(keypad).First(button => button.Text == key).PerformClick();
        };
        timer.Start();

        Assert.Equal(accepted, VirtualKeyboardForm.EditNumber(null, input, out var value));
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
            Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", profile), true);
            Theme.UseProductProfile("Zenvitor");
            Theme.LoadPreference();
        }
    }

    private static IEnumerable<Button> Buttons(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => child is Button button ? [button] : Buttons(child));
}
