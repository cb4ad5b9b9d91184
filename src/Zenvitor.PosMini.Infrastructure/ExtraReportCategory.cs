namespace Zenvitor.PosMini.Infrastructure;

/// <summary>Where an extra report is listed.</summary>
public enum ExtraReportCategory
{
    Day,
    Month,
    Other
}
