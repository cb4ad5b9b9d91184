namespace Zenvitor.PosFarmacia.Adv;

/// <summary>A message of the reply; severity I is informative, F fatal.</summary>
public sealed record AdvMessage(string Code, string Description, string Severity);

public sealed record AdvLineAuthorization(string Sequence, string MedicalActCode, string Status, decimal RequestedUnits,
    AdvAmount? RequestedAmount, AdvAmount? ApprovedAmount, AdvAmount? MemberShareAmount, IReadOnlyList<AdvMessage> Messages);

/// <summary>The insurer's claim as AdvResponseParser reads it: eligibility, invoice or cancellation.</summary>
public sealed record AdvAuthorizationResponse
{
    public string Code { get; init; } = "";
    public string Status { get; init; } = "";
    public string PayerCode { get; init; } = "";
    public string MemberCode { get; init; } = "";
    public string LocalCode { get; init; } = "";
    public string? ProviderReference { get; init; }
    public string? AuthorizationCode { get; init; }
    public string? MemberName { get; init; }
    public AdvAmount? TotalApprovedAmount { get; init; }
    public AdvAmount? TotalMemberShareAmount { get; init; }
    public string? AdvPortalLink { get; init; }
    public IReadOnlyList<AdvLineAuthorization> Lines { get; init; } = [];
    public IReadOnlyList<AdvMessage> Messages { get; init; } = [];

    public bool Approved => Status is "APPROVED" or "PARTIALLY_APPROVED";
    public bool Pending => Status is "IN_PROGRESS" or "PENDING_INPUTS";
    public bool HasFatalMessages => Messages.Concat(Lines.SelectMany(line => line.Messages)).Any(message => message.Severity == "F");
}

/// <summary>Outcome of a cancellation or note: Success only when the insurer confirmed it for that code.</summary>
public sealed record AdvOperationResult(bool Success, string Message);
