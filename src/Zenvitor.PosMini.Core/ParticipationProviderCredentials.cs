/*
 * Holds the endpoint, client id, key and secret for one participation provider. IsConfigured
 * becomes true as soon as any one of the four fields is non-blank.
 */
namespace Zenvitor.PosMini.Core;

/// <summary>
/// Credenciais do fornecedor de comparticipação usadas no posto.
/// </summary>
public sealed class ParticipationProviderCredentials
{
    public string Endpoint { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Endpoint) ||
        !string.IsNullOrWhiteSpace(ClientId) ||
        !string.IsNullOrWhiteSpace(ApiKey) ||
        !string.IsNullOrWhiteSpace(Secret);
}
