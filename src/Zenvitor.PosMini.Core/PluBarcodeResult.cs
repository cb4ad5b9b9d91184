/*
 * Immutable record holding a raw code with its product code, encoded value, value mode, quantity
 * and total price.
 */
namespace Zenvitor.PosMini.Core;

public sealed record PluBarcodeResult(
    string RawCode, string ProductCode, decimal EncodedValue,
    PluValueMode ValueMode, decimal Quantity, decimal TotalPrice);
