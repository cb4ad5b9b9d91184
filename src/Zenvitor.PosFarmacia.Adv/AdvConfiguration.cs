/*
 * Holds one company's ADV connection settings, which AdvApiClient reads for every call. Validate
 * checks them together and throws InvalidDataException on the first rule broken.
 */
namespace Zenvitor.PosFarmacia.Adv;

/// <summary>
/// Who authorises while the ADV integration is off: Adv refuses, Test uses the simulated local
/// provider and NoProvider the local service without one.
/// </summary>
public enum AdvProviderMode
{
    Adv,
    Test,
    NoProvider
}

/// <summary>The ADV settings of one company; ClientId and ClientSecret are kept encrypted by AdvConfigurationStore.</summary>
public sealed record AdvConfiguration
{
    public bool Enabled { get; set; }
    public AdvEnvironment Environment { get; set; }
    public AdvProviderMode ProviderMode { get; set; }
    public string TokenEndpoint { get; set; } = "";
    public string EligibilityEndpoint { get; set; } = "";
    public string EligibilityCancelEndpoint { get; set; } = "";
    public string ProviderId { get; set; } = "";
    public string WebserviceId { get; set; } = "";
    public string LocalCode { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public AdvTokenAuthenticationMethod TokenAuthenticationMethod { get; set; }
    /// <summary>Blank sends no scope, so the token server grants the client's official one.</summary>
    public string Scope { get; set; } = "";
    /// <summary>
    /// The default of 30 lies inside the 5–120 range Validate enforces.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    /// <summary>
    /// Used for the invoice and note calls, while Scope serves eligibility; blank sends no scope.
    /// </summary>
    public string ExtendedServicesScope { get; set; } = "";
    public string ClaimCreateEndpoint { get; set; } = "";
    public string ClaimUpdateEndpoint { get; set; } = "";
    public string ClaimCancelEndpoint { get; set; } = "";
    public string CreditDebitNoteEndpoint { get; set; } = "";
    public string ReferenceDataEndpoint { get; set; } = "";

    /// <summary>
    /// The token, eligibility and eligibility-cancel endpoints, ProviderId, LocalCode and both
    /// credentials are checked as required; WebserviceId and both scopes go through Optional.
    /// </summary>
    public void Validate()
    {
        AdvValidation.Https(TokenEndpoint, "Endereço de autenticação OAuth2");
        AdvValidation.Https(EligibilityEndpoint, "Endpoint de elegibilidade");
        AdvValidation.Https(EligibilityCancelEndpoint, "Endpoint de cancelamento da elegibilidade");
        AdvValidation.Text(ProviderId, "Identificador do prestador", 100);
        AdvValidation.Optional(WebserviceId, "ID do webservice", 100);
        AdvValidation.LocalCode(LocalCode);
        AdvValidation.Text(ClientId, "Client ID", 250);
        AdvValidation.Text(ClientSecret, "Client Secret", 1000);
        AdvValidation.Optional(Scope, "Scope de elegibilidade", 250);
        AdvValidation.Optional(ExtendedServicesScope, "Scope dos serviços adicionais", 250);
        // Blank optional endpoints are skipped; any non-blank one gets the same HTTPS check as the
        // required endpoints.
        foreach (var (endpoint, field) in new[] { (ClaimCreateEndpoint, "Endpoint de criação de factura"), (ClaimUpdateEndpoint, "Endpoint de actualização de factura"),
            (ClaimCancelEndpoint, "Endpoint de cancelamento de factura"), (CreditDebitNoteEndpoint, "Endpoint de notas"), (ReferenceDataEndpoint, "Endpoint de dados de referência") })
            if (endpoint.Length > 0) AdvValidation.Https(endpoint, field);
        // 4 or 121 throws; 5 and 120 pass.
        if (TimeoutSeconds is < 5 or > 120) throw new InvalidDataException("Tempo limite ADV entre 5 e 120 segundos.");
    }
}
