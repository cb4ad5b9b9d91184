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
            .Where(profile => profile.Enabled && station.Allows(profile.EntityId))
            .OrderBy(profile => profile.EntityName, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<ParticipationAllocation> AuthorizeAsync(Account account,
        ParticipationEntityProfile entity, decimal amount, string beneficiaryReference,
        CancellationToken cancellationToken = default)
    {
        entity.Validate();
        if (!_store.ReadStation().Allows(entity.EntityId))
            throw new System.InvalidOperationException(
                "Esta entidade de comparticipação não está autorizada neste posto.");

        amount = Money.Round(amount);
        if (amount <= 0m || amount > account.Total)
            throw new System.InvalidOperationException(
                "O valor comparticipado deve ser maior que zero e não pode exceder o total da venda.");

        // Entities that do not use an API are routed to the provider registered under None.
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
}
