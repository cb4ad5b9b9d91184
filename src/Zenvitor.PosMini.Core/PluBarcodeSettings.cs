/*
 * Holds the settings for barcodes that carry a product code and a value at configurable positions.
 * The Prefixes text is parsed on demand by PrefixSet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.PosMini.Core;

/// <summary>Configuração dos códigos de barras PLU com preço ou peso no código.</summary>
public sealed class PluBarcodeSettings
{
    public bool Enabled { get; set; }
    public string Prefixes { get; set; } = "20,21,22,23,24,25,26,27,28,29";
    public int ProductCodeStart { get; set; } = 2;
    public int ProductCodeLength { get; set; } = 5;
    public int ValueStart { get; set; } = 7;
    public int ValueLength { get; set; } = 5;
    public int DecimalPlaces { get; set; } = 3;
    public bool LastDigitIsCheckDigit { get; set; } = true;
    public PluValueMode ValueMode { get; set; } = PluValueMode.TotalPrice;

    /// <summary>
    /// Trims each comma-separated entry and drops blank or non-digit ones, so " 20, 2a,,21" yields
    /// {"20","21"}.
    /// </summary>
    public HashSet<string> PrefixSet() => Prefixes
        .Split(',').Select(value => value.Trim()).Where(value => value.Length > 0)
        .Where(value => value.All(char.IsDigit))
        .ToHashSet(StringComparer.Ordinal);
}
