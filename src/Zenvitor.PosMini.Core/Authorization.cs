namespace Zenvitor.PosMini.Core;

/// <summary>A POS user as the till sees it; Role is the ERP profile name.</summary>
public sealed record MiniOperator(
    int Id, string LoginName, string DisplayName, int Level, int SubUnitId, int ProfileId, string Role);

public sealed record SupervisorCredentials(string LoginName, string Password);

/// <summary>What an operator asks a supervisor to allow; MinimumSupervisorLevel is the lowest level that may grant it.</summary>
public sealed record AuthorizationContext(
    MiniOperator Requester,
    RestrictedOperation Operation,
    string Reason,
    int MinimumSupervisorLevel,
    int? ProductId = null,
    decimal? Quantity = null);

public sealed record AuthorizationResult(bool Granted, MiniOperator? Supervisor, string Message);

/// <summary>One supervisor attempt, granted or refused, as kept by the audit store.</summary>
public sealed record AuthorizationAudit(
    Guid Id,
    DateTime OccurredAt,
    MiniOperator Requester,
    string SupervisorLogin,
    MiniOperator? Supervisor,
    RestrictedOperation Operation,
    string Reason,
    int? ProductId,
    decimal? Quantity,
    bool Granted,
    string Message);

/// <summary>
/// Checks a supervisor's credentials and right to allow the operation; every attempt is written to
/// the audit store before the result is returned.
/// </summary>
public sealed class SupervisorAuthorizationService(
    ISupervisorCredentialValidator validator,
    IAuthorizationAuditStore audit,
    IAuthorizationEligibility eligibility)
{
    public AuthorizationResult Authorize(AuthorizationContext context, SupervisorCredentials credentials)
    {
        var result = Decide(context, credentials);
        audit.Append(new AuthorizationAudit(Guid.NewGuid(), DateTime.Now, context.Requester,
            credentials.LoginName?.Trim() ?? "", result.Supervisor, context.Operation, context.Reason,
            context.ProductId, context.Quantity, result.Granted, result.Message));
        return result;
    }

    private AuthorizationResult Decide(AuthorizationContext context, SupervisorCredentials credentials)
    {
        if (string.IsNullOrWhiteSpace(context.Reason))
            return new(false, null, "Indique o motivo da operação.");
        if (string.IsNullOrWhiteSpace(credentials.LoginName) || string.IsNullOrEmpty(credentials.Password))
            return new(false, null, "Indique o supervisor e a respectiva credencial.");
        MiniOperator supervisor;
        try { supervisor = validator.Validate(credentials); }
        catch (Exception exception) { return new(false, null, exception.Message); }
        if (supervisor.Level < context.MinimumSupervisorLevel || !eligibility.CanAuthorize(supervisor, context.Operation))
            return new(false, supervisor, $"{supervisor.DisplayName} não tem permissão para autorizar esta operação.");
        return new(true, supervisor, $"Autorizado por {supervisor.DisplayName}.");
    }
}
