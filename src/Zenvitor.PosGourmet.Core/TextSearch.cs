/*
 * Matches text while ignoring accents and letter case. Normalize decomposes the text, drops
 * combining marks, upper-cases it with the invariant culture and recomposes it. Contains applies
 * Normalize to both sides before an ordinal substring test.
 */
using System.Globalization;
using System.Text;

namespace Zenvitor.PosGourmet.Core;

public static class TextSearch
{
    public static bool Contains(string? value, string? search)
    {
        // An empty or whitespace search matches everything, even a null value.
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // Because both sides are normalised, "café" matches "CAFE".
        return Normalize(value).Contains(Normalize(search), StringComparison.Ordinal);
    }

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // FormD splits "é" into "e" plus a combining accent, which the switch below then discards;
        // Trim removes only the outer whitespace.
        var text = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(text.Length);

        foreach (var character in text)
        {
            switch (CharUnicodeInfo.GetUnicodeCategory(character))
            {
                case UnicodeCategory.NonSpacingMark:
                case UnicodeCategory.SpacingCombiningMark:
                case UnicodeCategory.EnclosingMark:
                    continue;
                default:
                    builder.Append(char.ToUpperInvariant(character));
                    break;
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
