namespace Zenvitor.PosMini.Infrastructure;

/// <summary>Where an extra report is listed; Daily and Monthly are the reports host's names for Day and Month.</summary>
public enum ExtraReportCategory
{
    Day,
    Month,
    Other,
    Daily = Day,
    Monthly = Month
}
