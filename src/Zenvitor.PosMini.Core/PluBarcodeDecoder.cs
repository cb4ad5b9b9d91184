using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosMini.Core;

/// <summary>Reads scale labels that carry a product code and a weight or price inside the barcode.</summary>
public sealed class PluBarcodeDecoder
{
    /// <summary>
    /// False when the code is not a PLU code for these settings (prefix, length, check digit), or
    /// when a price label can't give a quantity because the unit price is not positive.
    /// </summary>
    public bool TryDecode(string code, PluBarcodeSettings settings, decimal unitPrice, out PluBarcodeResult? result)
    {
        result = null;
        code = code?.Trim() ?? "";
        if (code.Length == 0 || !code.All(char.IsDigit)) return false;
        if (!settings.PrefixSet().Any(prefix => code.StartsWith(prefix, StringComparison.Ordinal))) return false;
        if (code.Length < settings.ProductCodeStart + settings.ProductCodeLength ||
            code.Length < settings.ValueStart + settings.ValueLength) return false;
        if (settings.LastDigitIsCheckDigit && code[^1] - '0' != CheckDigit(code[..^1])) return false;
        var value = decimal.Parse(code.Substring(settings.ValueStart, settings.ValueLength)) / Pow10(settings.DecimalPlaces);
        decimal quantity, total;
        if (settings.ValueMode == PluValueMode.Weight)
        {
            quantity = value;
            total = Money.Round(value * unitPrice);
        }
        else
        {
            if (unitPrice <= 0m) return false;
            total = Money.Round(value);
            quantity = decimal.Round(value / unitPrice, 3, MidpointRounding.AwayFromZero);
        }
        result = new PluBarcodeResult(code, code.Substring(settings.ProductCodeStart, settings.ProductCodeLength),
            value, settings.ValueMode, quantity, total);
        return true;
    }

    /// <summary>EAN/GTIN mod-10: weights 3 and 1 from the rightmost data digit.</summary>
    private static int CheckDigit(string digits)
    {
        var sum = digits.Reverse().Select((digit, index) => (digit - '0') * (index % 2 == 0 ? 3 : 1)).Sum();
        return (10 - sum % 10) % 10;
    }

    private static decimal Pow10(int places) => Enumerable.Repeat(10m, places).Aggregate(1m, (acc, ten) => acc * ten);
}
