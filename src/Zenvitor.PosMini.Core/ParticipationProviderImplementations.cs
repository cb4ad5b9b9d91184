/*
 * Holds the two IParticipationProvider implementations that ParticipationService picks by Type. It
 * builds a ParticipationAuthorizationRequest, passes it to the matching provider, and then rounds
 * and checks the amount that comes back. The manual provider approves the requested amount
 * straight away. The REST provider sends the request to the entity's own API and maps the JSON
 * reply onto a ParticipationAuthorizationResult.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosMini.Core;

/// <summary>Entities without an API: the operator's typed amount is the approval.</summary>
public sealed class ManualParticipationProvider : IParticipationProvider
{
    public ParticipationProviderType Type => ParticipationProviderType.Manual;

    /// <summary>
    /// Approves the full RequestedAmount with an empty authorisation code. That amount has already
    /// been rounded and checked against the sale total by ParticipationService.
    /// </summary>
    public Task<ParticipationAuthorizationResult> AuthorizeAsync(
        ParticipationAuthorizationRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new ParticipationAuthorizationResult(true, request.RequestedAmount, "", "Comparticipação manual."));
}

/// <summary>
/// Posts the authorisation request as JSON to the entity's configured Endpoint and reads
/// approved, approvedAmount, authorizationCode and message from the JSON answer.
/// </summary>
public sealed class GenericRestParticipationProvider : IParticipationProvider
{
    /// <summary>
    /// One client is shared by every request. The 30-second timeout applies to each call, and the
    /// caller's cancellation token can end a call sooner.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public ParticipationProviderType Type => ParticipationProviderType.GenericRest;

    public async Task<ParticipationAuthorizationResult> AuthorizeAsync(
        ParticipationAuthorizationRequest request, CancellationToken cancellationToken = default)
    {
        var credentials = request.Credentials;
        // ParticipationService.Validate turns this InvalidOperationException into a refused claim
        // result.
        if (string.IsNullOrWhiteSpace(credentials.Endpoint))
            throw new InvalidOperationException($"Configure o endereço da API de comparticipação de {request.Entity.EntityName}.");
        // The camelCase property names here are the wire format the entity's API receives.
        var body = JsonSerializer.Serialize(new
        {
            entityCode = request.Entity.ExternalCode,
            entityTaxId = request.Entity.EntityTaxId,
            customerId = request.CustomerId,
            customerName = request.CustomerName,
            customerTaxId = request.CustomerTaxId,
            beneficiaryReference = request.BeneficiaryReference,
            documentTotal = request.DocumentTotal,
            requestedAmount = request.RequestedAmount
        });
        using var message = new HttpRequestMessage(HttpMethod.Post, credentials.Endpoint.Trim())
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        // The API key header and Basic authentication are added independently, so both can be sent
        // together. Basic uses UTF-8 "ClientId:Secret" in base64 and is sent only when ClientId is
        // set.
        if (!string.IsNullOrWhiteSpace(credentials.ApiKey)) message.Headers.Add("X-Api-Key", credentials.ApiKey);
        if (!string.IsNullOrWhiteSpace(credentials.ClientId))
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.ClientId + ":" + credentials.Secret)));
        using var response = await Client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // A non-success status comes back as a refusal rather than an exception. The status code
        // and raw body become the message that ParticipationService throws.
        if (!response.IsSuccessStatusCode)
            return new(false, 0m, "", $"A API de comparticipação respondeu {(int)response.StatusCode}: {text}");
        var root = JsonDocument.Parse(text).RootElement;
        // Returns "" for a missing property or one that is not a JSON string.
        string Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        // Approval needs a literal JSON true, so "true" or 1 counts as refused. A missing or
        // non-numeric approvedAmount becomes 0, which ParticipationService rejects as invalid.
        return new(
            root.TryGetProperty("approved", out var approved) && approved.ValueKind == JsonValueKind.True,
            root.TryGetProperty("approvedAmount", out var amount) && amount.ValueKind == JsonValueKind.Number ? amount.GetDecimal() : 0m,
            Text("authorizationCode"),
            Text("message"));
    }
}
