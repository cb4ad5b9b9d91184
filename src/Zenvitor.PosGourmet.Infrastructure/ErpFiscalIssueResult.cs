namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>The fiscal document issued into the ERP for a sale: its id, number and SAF-T hash.</summary>
public sealed record ErpFiscalIssueResult(int DocumentId, string DocumentNumber, string FiscalHash);
