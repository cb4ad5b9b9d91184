/*
 * Spells a decimal money amount out in Portuguese words, with Kwanza as the default currency name.
 * Format rounds the value to cents and splits it into whole units and cents. It spells each part
 * with IntegerToWords and joins the two with "e". IntegerToWords cuts a number into three-digit
 * groups and spells each group with UnderOneThousand, adding the scale word. Joiner then picks the
 * connector between consecutive groups. The result gets a "menos" prefix when negative and its
 * first letter is capitalised.
 */
using System.Globalization;

namespace Zenvitor.PosGourmet.Core;

public static class PortugueseAmountInWords
{
    /// <summary>
    /// Keeps the whole part below 10^12, so IntegerToWords never reaches scale 4, where its switch
    /// throws.
    /// </summary>
    private const decimal Maximum = 999999999999.99m;

    private static readonly string[] Units =
    {
        "", "um", "dois", "três", "quatro", "cinco", "seis", "sete", "oito", "nove",
        "dez", "onze", "doze", "treze", "catorze", "quinze", "dezasseis", "dezassete",
        "dezoito", "dezanove"
    };

    private static readonly string[] Tens =
    {
        "", "", "vinte", "trinta", "quarenta", "cinquenta",
        "sessenta", "setenta", "oitenta", "noventa"
    };

    private static readonly string[] Hundreds =
    {
        "", "cento", "duzentos", "trezentos", "quatrocentos", "quinhentos",
        "seiscentos", "setecentos", "oitocentos", "novecentos"
    };

    public static string Format(
        decimal value,
        string currencySingular = "Kwanza",
        string currencyPlural = "Kwanzas")
    {
        if (value > Maximum || value < -Maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(value), $"O valor por extenso não pode exceder {Maximum:N2}.");
        }

        // Rounding first keeps the cents a whole number from 0 to 99; for example, 0.999 becomes
        // 1.00, which gives units 1 and cents 0.
        var rounded = decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        var negative = rounded < 0m;
        var amount = Math.Abs(rounded);
        var units = decimal.ToInt64(decimal.Truncate(amount));
        var cents = decimal.ToInt32((amount - units) * 100m);

        var parts = new List<string>();
        if (units > 0)
        {
            // Singular only when the whole part is exactly 1.
            parts.Add(IntegerToWords(units) + " " + (units == 1 ? currencySingular : currencyPlural).Trim());
        }
        else if (cents == 0)
        {
            // Zero is spelled only when both parts are zero, so 0.50 yields just "Cinquenta
            // Cêntimos".
            parts.Add("zero " + currencyPlural.Trim());
        }

        if (cents > 0)
        {
            parts.Add(IntegerToWords(cents) + " " + (cents == 1 ? "Cêntimo" : "Cêntimos"));
        }

        // For example, 1.05 gives "um Kwanza e cinco Cêntimos".
        var text = string.Join(" e ", parts).Trim();
        if (negative)
        {
            text = "menos " + text;
        }

        return text.Length == 0
            ? string.Empty
            : char.ToUpper(text[0], CultureInfo.GetCultureInfo("pt-PT")) + text[1..];
    }

    private static string IntegerToWords(long value)
    {
        if (value == 0)
        {
            return "zero";
        }

        // Collects three-digit groups from lowest to highest, tagging each with its scale and
        // skipping zero groups; 1002003 gives (3,0), (2,1), (1,2), then the reverse puts the
        // highest first.
        var groups = new List<(int Value, int Scale)>();
        for (var scale = 0; value > 0; scale++, value /= 1000)
        {
            var groupValue = (int)(value % 1000);
            if (groupValue > 0)
            {
                groups.Add((groupValue, scale));
            }
        }

        groups.Reverse();

        var result = string.Empty;
        for (var index = 0; index < groups.Count; index++)
        {
            var group = groups[index];
            var phrase = group.Scale switch
            {
                0 => UnderOneThousand(group.Value),
                1 => group.Value == 1 ? "mil" : UnderOneThousand(group.Value) + " mil",
                2 => group.Value == 1 ? "um milhão" : UnderOneThousand(group.Value) + " milhões",
                3 => group.Value == 1 ? "um bilião" : UnderOneThousand(group.Value) + " biliões",
                _ => throw new ArgumentOutOfRangeException(nameof(value))
            };

            if (result.Length == 0)
            {
                result = phrase;
                continue;
            }

            // The connector depends on this group's value and the scale of the previous group
            // kept, not on the skipped zero groups.
            result += Joiner(group.Value, groups[index - 1].Scale) + phrase;
        }

        return result;
    }

    private static string Joiner(int nextGroup, int previousScale)
    {
        // A comma is used only when a higher group precedes a group that has both hundreds and a
        // nonzero remainder: 1234 gives "mil, duzentos e trinta e quatro", while 1200 gives "mil e
        // duzentos" and 1034 gives "mil e trinta e quatro".
        if (previousScale > 0 && (nextGroup >= 100) && nextGroup % 100 != 0)
        {
            return ", ";
        }

        return " e ";
    }

    private static string UnderOneThousand(int value)
    {
        // Exactly 100 is "cem", while 101 to 199 start with "cento" from the Hundreds table.
        if (value == 100)
        {
            return "cem";
        }

        var parts = new List<string>();
        var hundreds = value / 100;
        var rest = value % 100;

        if (hundreds > 0)
        {
            parts.Add(Hundreds[hundreds]);
        }

        if (rest > 0)
        {
            // Values below 20 come straight from Units; otherwise tens and units are joined, so 21
            // gives "vinte e um" and 40 gives "quarenta".
            var phrase = rest < 20
                ? Units[rest]
                : Tens[rest / 10] + (rest % 10 == 0 ? string.Empty : " e " + Units[rest % 10]);
            parts.Add(phrase);
        }

        return string.Join(" e ", parts);
    }
}
