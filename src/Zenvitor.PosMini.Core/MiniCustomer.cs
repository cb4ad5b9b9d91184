/*
 * Customer record whose country code defaults to AO and whose phone and reference default to
 * empty.
 */
namespace Zenvitor.PosMini.Core;

public sealed record MiniCustomer(
    int Id,
    string Name,
    string TaxId,
    string CountryCode = "AO",
    string Phone = "",
    string Reference = "");
