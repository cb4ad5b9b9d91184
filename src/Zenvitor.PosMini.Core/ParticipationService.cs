using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosMini.Core;

/// <summary>
/// Values handed to a provider; RequestedAmount is already rounded and at most DocumentTotal, and
/// BeneficiaryReference is trimmed.
/// </summary>
public sealed record ParticipationAuthorizationRequest(
    ParticipationEntityProfile Entity,
    ParticipationProviderCredentials Credentials,
    int CustomerId,
    string CustomerName,
    string CustomerTaxId,
    decimal DocumentTotal,
    decimal RequestedAmount,
    string BeneficiaryReference);

public sealed record ParticipationAuthorizationResult(
    bool Approved,
    decimal ApprovedAmount,
    string AuthorizationCode,
    string Message);

/// <summary>States of a pharmacy authorisation step: a patient search, or the entity's answer.</summary>
public enum PharmacyAuthorizationStatus
{
    Matched,
    NotFound,
    Approved,
    Rejected
}

/// <summary>One sale line as claimed; ItemCode is the code the entity knows the item by.</summary>
public sealed record ParticipationClaimLine(System.Guid LineId, int ProductId, string ProductName, decimal Quantity, decimal Total, string ItemCode);

/// <summary>
/// A co-payment claim made by an employee (Password is the key sequence the employee typed).
/// ClientName stays null where the coverage does not name the client.
/// </summary>
public sealed record ParticipationClaimRequest(Account Account, int EntityId, string EntityName, string MemberCode,
    string Username, string Password, IReadOnlyList<ParticipationClaimLine> Lines, string AdvAccessPhone = "", string? ClientName = null);

public sealed record ParticipationClaimResult(bool IsAuthorized, PharmacyAuthorizationStatus Status, decimal Amount,
    string? AuthorizationCode, string? Reason, string Message, string? Reservation, string? Episode);

/// <summary>
/// Picks the provider for an entity, asks it to approve part of a sale, and turns the approval into
/// an allocation.
/// </summary>
public sealed class ParticipationService
{
    private readonly IParticipationConfigurationStore _store;
    private readonly IReadOnlyDictionary<ParticipationProviderType, IParticipationProvider> _providers;

    public ParticipationService(IParticipationConfigurationStore store,
        IEnumerable<IParticipationProvider> providers)
    {
        _store = store;
        // ToDictionary throws if two providers report the same Type, so each type may be
        // registered only once.
        _providers = providers.ToDictionary(provider => provider.Type);
    }

    public IReadOnlyList<ParticipationEntityProfile> AvailableEntities()
    {
        var station = _store.ReadStation();
        return _store.ReadEntities()
            .Where(profile => profile.Enabled && (profile.IsAllowedAtCounter || station.Allows(profile.EntityId)))
            .OrderBy(profile => profile.EntityName, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<ParticipationAllocation> AuthorizeAsync(Account account,
        ParticipationEntityProfile entity, decimal amount, string beneficiaryReference,
        CancellationToken cancellationToken = default)
    {
        entity.Validate();
        if (!entity.IsAllowedAtCounter && !_store.ReadStation().Allows(entity.EntityId))
            throw new System.InvalidOperationException(
                "Esta entidade de comparticipação não está autorizada neste posto.");

        amount = Money.Round(amount);
        if (amount <= 0m || amount > account.Total)
            throw new System.InvalidOperationException(
                "O valor comparticipado deve ser maior que zero e não pode exceder o total da venda.");

        // Entities that do not use an API are routed to the provider registered under Manual.
        var providerType = entity.UsesApi ? entity.ProviderType : ParticipationProviderType.Manual;
        if (!_providers.TryGetValue(providerType, out var provider))
            throw new System.InvalidOperationException(
                $"O provider {entity.ProviderType} não está disponível neste posto.");

        // An entity with no stored credentials gets a fresh credentials object rather than null.
        _store.ReadStation().CredentialsByEntity.TryGetValue(entity.EntityId, out var credentials);
        credentials ??= new ParticipationProviderCredentials();
        var request = new ParticipationAuthorizationRequest(
            entity, credentials, account.CustomerId, account.CustomerName,
            account.CustomerTaxId, account.Total, amount, beneficiaryReference.Trim());

        var result = await provider.AuthorizeAsync(request, cancellationToken);
        if (!result.Approved)
            throw new System.InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Message)
                    ? "A comparticipação não foi autorizada."
                    : result.Message);

        // The provider's figure is rounded and checked on its own, since it may differ from the
        // requested amount; it still must be above zero and within the sale total.
        var approvedAmount = Money.Round(result.ApprovedAmount);
        if (approvedAmount <= 0m || approvedAmount > account.Total)
            throw new System.InvalidOperationException(
                "O provider devolveu um valor de comparticipação inválido.");

        return new ParticipationAllocation
        {
            EntityId = entity.EntityId,
            EntityName = entity.EntityName,
            EntityTaxId = entity.EntityTaxId,
            Amount = approvedAmount,
            Percentage = account.Total == 0m
                ? 0m : Money.Round(approvedAmount * 100m / account.Total),
            ProviderType = providerType,
            ExternalCode = entity.ExternalCode,
            BeneficiaryReference = beneficiaryReference.Trim(),
            AuthorizationCode = result.AuthorizationCode,
            DocumentTypeId = entity.AssociatedDocumentTypeId
        };
    }

    /// <summary>
    /// Sends a claim to the entity's provider for the claimed lines' total. A refusal, whatever its
    /// reason, comes back as a result that is not authorised.
    /// </summary>
    public ParticipationClaimResult Validate(ParticipationClaimRequest claim)
    {
        var entity = _store.ReadEntities().FirstOrDefault(profile => profile.EntityId == claim.EntityId)
            ?? throw new System.InvalidOperationException("A entidade comparticipadora não está configurada neste posto.");
        try
        {
            // Run off the caller's context: the till waits on the answer from its UI thread. The
            // provider sees only the client name the claim carries.
            var allocation = Task.Run(() => AuthorizeAsync(claim.Account with { CustomerName = claim.ClientName ?? "" }, entity,
                claim.Lines.Sum(line => line.Total), claim.MemberCode)).GetAwaiter().GetResult();
            string? code = allocation.AuthorizationCode.Length == 0 ? null : allocation.AuthorizationCode;
            return new(true, PharmacyAuthorizationStatus.Approved, allocation.Amount, code, null, "Comparticipação autorizada.", code, null);
        }
        catch (System.InvalidOperationException refused)
        {
            return new(false, PharmacyAuthorizationStatus.Rejected, 0m, null, refused.Message, refused.Message, null, null);
        }
    }

    /// <summary>
    /// The allocation of a co-payment registered at the till: the operator's amount, or what a claim
    /// returned (0 for a refusal). Tax id, provider and document come from the entity's profile, or
    /// from documentEntityId's when the entity is not configured here. The per-line split stays
    /// with the caller.
    /// </summary>
    public ParticipationAllocation Register(Account account, int entityId, string entityName, int documentEntityId,
        ParticipationType type, string beneficiaryReference, decimal amount, string authorizationCode,
        IReadOnlyDictionary<System.Guid, decimal> lineAmounts)
    {
        amount = Money.Round(amount);
        if (amount < 0m || amount > account.Total)
            throw new System.InvalidOperationException("O valor comparticipado não pode ser negativo nem exceder o total da venda.");
        var entities = _store.ReadEntities();
        var profile = entities.FirstOrDefault(item => item.EntityId == entityId) ?? entities.FirstOrDefault(item => item.EntityId == documentEntityId)
            ?? throw new System.InvalidOperationException("A entidade comparticipadora não está configurada neste posto.");
        return new ParticipationAllocation
        {
            EntityId = entityId,
            EntityName = entityName,
            EntityTaxId = profile.EntityTaxId,
            Amount = amount,
            Percentage = account.Total == 0m ? 0m : Money.Round(amount * 100m / account.Total),
            ProviderType = profile.UsesApi ? profile.ProviderType : ParticipationProviderType.Manual,
            Type = type,
            ExternalCode = profile.ExternalCode,
            BeneficiaryReference = beneficiaryReference.Trim(),
            AuthorizationCode = authorizationCode,
            DocumentTypeId = profile.AssociatedDocumentTypeId
        };
    }
}
