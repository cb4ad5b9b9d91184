/*
 * Rounds money to two places with halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes
 * -2.35.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public static class Money
{
    public static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
