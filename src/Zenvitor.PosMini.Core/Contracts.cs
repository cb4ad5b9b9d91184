/*
 * Declares the contracts the mini point-of-sale core works through, with no implementations here.
 * They cover audit and cash-withdrawal records, settings and participation configuration storage,
 * supervisor credential and eligibility checks, participation providers and product search
 * lookups.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosMini.Core;

public interface IAuthorizationAuditStore
{
    void Append(AuthorizationAudit audit);

    IReadOnlyList<AuthorizationAudit> ReadAll();
}

public interface IAuthorizationEligibility
{
    bool CanAuthorize(MiniOperator supervisor, RestrictedOperation operation);
}

public interface ICashWithdrawalStore
{
    CashWithdrawalReceipt Record(CashWithdrawalRequest request);

    IReadOnlyList<CashWithdrawalReceipt> ReadAll();
}

public interface IMiniSettingsStore
{
    MiniSettings Load();

    void Save(MiniSettings settings);
}

public interface IParticipationConfigurationStore
{
    IReadOnlyList<ParticipationEntityProfile> ReadEntities();

    void SaveEntity(ParticipationEntityProfile profile);

    /// <summary>Replaces the whole list of entities.</summary>
    void SaveEntities(IReadOnlyList<ParticipationEntityProfile> profiles);

    void RemoveEntity(int entityId);

    ParticipationStationConfiguration ReadStation();

    void SaveStation(ParticipationStationConfiguration configuration);
}

public interface IParticipationProvider
{
    ParticipationProviderType Type { get; }

    Task<ParticipationAuthorizationResult> AuthorizeAsync(
        ParticipationAuthorizationRequest request,
        CancellationToken cancellationToken = default);
}

public interface IProductSearchRepository
{
    /// <summary>
    /// ProductSearchService calls ExactSource(query) on each returned record, so each record must
    /// carry the fields needed to tell which code matched.
    /// </summary>
    IReadOnlyList<ProductSearchRecord> FindExact(string query);

    IReadOnlyList<ProductSearchRecord> FindText(string query);

    /// <summary>
    /// ProductSearchService passes only positive ids that are not yet in its available set, and
    /// filters the result by IsAvailable itself.
    /// </summary>
    IReadOnlyList<Product> LoadProducts(IReadOnlyCollection<int> productIds);
}

public interface ISupervisorCredentialValidator
{
    MiniOperator Validate(SupervisorCredentials credentials);
}
