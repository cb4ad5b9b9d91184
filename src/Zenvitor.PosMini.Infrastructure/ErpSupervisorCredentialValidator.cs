/*
 * Connects ERP user authentication to the Mini supervisor model. The validator passes the
 * credentials to the authenticator's supervisor path and copies the resulting session fields into
 * a MiniOperator. ToMini performs the same copy for a session that is already authenticated.
 */
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.Infrastructure;

/// <summary>Adapts ERP users to the Mini supervisor model without changing password storage.</summary>
public sealed class ErpSupervisorCredentialValidator : ISupervisorCredentialValidator
{
    private readonly AccessErpUserAuthenticator _authenticator;
    public ErpSupervisorCredentialValidator(ZenvitorErpConfiguration configuration)
    {
        _authenticator = new(configuration);
    }

    public MiniOperator Validate(SupervisorCredentials credentials)
    {
        // Only the login name is trimmed. The password is passed unchanged, so spaces around it
        // still count.
        ErpUserSession session = _authenticator.AuthenticateSupervisor(credentials.LoginName.Trim(), credentials.Password);
        return new MiniOperator(session.Id, session.LoginName, session.DisplayName, session.Level,
            session.SubUnitId, session.ProfileId, session.DisplayRole);
    }
}

/// <summary>Maps authenticated ERP session to MiniOperator entity.</summary>
public static class ErpOperatorMapping
{
    /// <summary>
    /// Uses the same field order as Validate. Keep the two in step if the MiniOperator constructor
    /// changes.
    /// </summary>
    public static MiniOperator ToMini(this ErpUserSession session)
        => new(session.Id, session.LoginName, session.DisplayName, session.Level, session.SubUnitId, session.ProfileId, session.DisplayRole);
}
