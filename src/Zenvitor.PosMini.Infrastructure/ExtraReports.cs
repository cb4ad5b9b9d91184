namespace Zenvitor.PosMini.Infrastructure;

/// <summary>
/// Definition of an additional Mini report, either a Crystal report file or a filter/SQL text.
/// </summary>
public sealed record ErpExtraReport(
    string Key,
    string Name,
    string Module,
    string ReportFile,
    string FilterOrSql,
    ExtraReportCategory Category,
    int Order)
{
    /// <summary>
    /// Any non-blank report file makes this a Crystal report, even when filter or SQL text is also
    /// set.
    /// </summary>
    public bool IsCrystalReport => !string.IsNullOrWhiteSpace(ReportFile);
}

public sealed record ExtraReportParameters(
    DateTime From,
    DateTime To,
    int CompanyId,
    int UserId,
    int SubUnitId,
    int CashRegisterTypeId);
