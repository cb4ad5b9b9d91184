using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosMini.Core;

/// <summary>Entidade ERP disponível num posto de comparticipação.</summary>
public sealed record ParticipationEntityProfile
{
    public int EntityId { get; set; }
    public string EntityName { get; set; } = string.Empty;
    public string EntityTaxId { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool UsesApi { get; set; }
    public string ExternalCode { get; set; } = string.Empty;
    public ParticipationProviderType ProviderType { get; set; }
    public int AssociatedDocumentTypeId { get; set; }
    public ParticipationType Type { get; set; }
    public ParticipationValidationMode ValidationMode { get; set; }
    public ParticipationAttributionMode AttributionMode { get; set; }
    /// <summary>Authorised through the API Farmácia, under the catalogue's hospital entity.</summary>
    public bool IsApiFarmacia { get; set; }
    /// <summary>Allowed at this till, whose local store holds the profile (besides the station's list).</summary>
    public bool IsAllowedAtCounter { get; set; }
    public string PolicyCode { get; set; } = string.Empty;
    public string ProviderId { get; set; } = string.Empty;
    public string? ZenvitorPartnerCode { get; set; }
    public string? ZenvitorThirdPartyName { get; set; }
    /// <summary>The till's own rules (a share per product) decide the co-payment, not the ADV contract.</summary>
    public bool UsesNativeRules => AttributionMode == ParticipationAttributionMode.ProductPercentage;

    public void Validate()
    {
        if (EntityId <= 0) throw new System.IO.InvalidDataException("Seleccione uma entidade ERP válida para a comparticipação.");
        if (string.IsNullOrWhiteSpace(EntityName)) throw new System.IO.InvalidDataException("A entidade de comparticipação não possui nome.");
        // Any nonzero id is accepted, negative included.
        if (AssociatedDocumentTypeId == 0) throw new System.IO.InvalidDataException("Seleccione o documento associado à entidade de comparticipação.");
        // An external code is needed only when the entity uses the API.
        if (UsesApi && string.IsNullOrWhiteSpace(ExternalCode)) throw new System.IO.InvalidDataException("Informe o código externo da entidade usado pela API.");
    }
}

public enum ParticipationAttributionMode
{
    ProductPercentage,
    AdvCoverageContract
}

/// <summary>DualAuthority entities need a professional recorded before a manual authorisation.</summary>
public enum ParticipationValidationMode
{
    Standard,
    DualAuthority
}
