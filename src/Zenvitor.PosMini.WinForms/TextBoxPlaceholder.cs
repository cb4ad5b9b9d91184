using System.Runtime.CompilerServices;

namespace Zenvitor.PosMini.WinForms;

/// <summary>net48's TextBox has no PlaceholderText; boxes that paint one (PharmacySearchTextBox) read it here.</summary>
internal static class TextBoxPlaceholder
{
    private static readonly ConditionalWeakTable<TextBox, string> Texts = new();

    extension(TextBox box)
    {
        internal string PlaceholderText
        {
            get => Texts.TryGetValue(box, out var text) ? text : string.Empty;
            set { Texts.Remove(box); Texts.Add(box, value ?? string.Empty); }
        }
    }
}
