using System.Windows.Forms;

namespace Zenvitor.Tests;

/// <summary>Finds a screen's inputs by their accessible name and its buttons by their text, as an operator reads them.</summary>
internal static class FormDriver
{
    public static T Input<T>(Control root, string name) where T : Control =>
        All(root).OfType<T>().First(control => control.AccessibleName == name);

    public static void Click(Control root, string text) =>
        All(root).OfType<Button>().First(button => button.Text == text).PerformClick();

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
}
