/*
 * Sends the till's ADV requests as JSON POSTs, each carrying a bearer token from a
 * client-credentials grant for the scope its endpoint group uses. SendAsync builds every call: it
 * checks the endpoint, gets a token from TokenAsync, adds the provider headers and hands the
 * exchange to ReadAsync. ReadAsync throws on any non-success status, so only successful bodies
 * reach AdvResponseParser. Tokens are cached per scope in _tokens and shared by all calls of this
 * instance. Cancellation and note calls turn the parsed reply into an AdvOperationResult by
 * comparing its code and status with the request.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Zenvitor.PosFarmacia.Adv;

/// <summary>
/// Calls the ADV API with an OAuth2 client-credentials token: eligibility under Scope, invoices and
/// notes under ExtendedServicesScope. Every reply is read by AdvResponseParser.
/// </summary>
public sealed class AdvApiClient(AdvConfiguration configuration, HttpMessageHandler? handler = null) : IDisposable
{
    /// <summary>
    /// The client disposes the handler only when it created one here; a handler passed in stays
    /// with the caller.
    /// </summary>
    private readonly HttpClient _http = new(handler ?? new HttpClientHandler(), disposeHandler: handler is null)
    {
        Timeout = TimeSpan.FromSeconds(configuration.TimeoutSeconds)
    };
    /// <summary>
    /// Keyed by the scope string, so a blank scope has its own entry, and two equal scope settings
    /// share one token.
    /// </summary>
    private readonly Dictionary<string, (string Token, DateTime Expires)> _tokens = new(StringComparer.Ordinal);

    /// <summary>
    /// The parsed reply is returned as it is; the caller reads Approved or Pending from it.
    /// </summary>
    public Task<AdvAuthorizationResponse> SubmitReservationAsync(AdvReservationRequest request, CancellationToken cancellationToken = default) =>
        SendAsync(configuration.EligibilityEndpoint, "Endpoint de elegibilidade", configuration.Scope, request, cancellationToken);

    /// <summary>
    /// Success needs the reply's Code to equal the request's ClaimCode and its Status to be exactly
    /// CANCELLED.
    /// </summary>
    public async Task<AdvOperationResult> CancelReservationAsync(AdvCancellationRequest request, CancellationToken cancellationToken = default) =>
        Cancelled(await SendAsync(configuration.EligibilityCancelEndpoint, "Endpoint de cancelamento da elegibilidade", configuration.Scope, request, cancellationToken).ConfigureAwait(false), request.ClaimCode);

    /// <summary>
    /// Create and update send the same request type and differ only in the endpoint setting.
    /// </summary>
    public Task<AdvAuthorizationResponse> CreateClaimAsync(AdvClaimRequest request, CancellationToken cancellationToken = default) =>
        SendAsync(configuration.ClaimCreateEndpoint, "Endpoint de criação de factura", configuration.ExtendedServicesScope, request, cancellationToken);

    public Task<AdvAuthorizationResponse> UpdateClaimAsync(AdvClaimRequest request, CancellationToken cancellationToken = default) =>
        SendAsync(configuration.ClaimUpdateEndpoint, "Endpoint de actualização de factura", configuration.ExtendedServicesScope, request, cancellationToken);

    public async Task<AdvOperationResult> CancelClaimAsync(AdvCancellationRequest request, CancellationToken cancellationToken = default) =>
        Cancelled(await SendAsync(configuration.ClaimCancelEndpoint, "Endpoint de cancelamento de factura", configuration.ExtendedServicesScope, request, cancellationToken).ConfigureAwait(false), request.ClaimCode);

    public async Task<AdvOperationResult> SubmitCreditDebitNoteAsync(AdvCreditDebitNoteRequest request, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(configuration.CreditDebitNoteEndpoint, "Endpoint de notas", configuration.ExtendedServicesScope, request, cancellationToken).ConfigureAwait(false);
        // Success is any non-rejected, non-cancelled status on the same code with no F-severity
        // message on the header or any line; IN_PROGRESS therefore still counts as received.
        var success = response.Code == request.ClaimCode && !response.HasFatalMessages && response.Status is not ("REJECTED" or "CANCELLED");
        return new AdvOperationResult(success, Describe(response, success ? "Nota recebida pela ADV." : "A ADV não aceitou a nota."));
    }

    public void Dispose() => _http.Dispose();

    private static AdvOperationResult Cancelled(AdvAuthorizationResponse response, string code)
    {
        var success = response.Code == code && response.Status == "CANCELLED";
        return new AdvOperationResult(success, Describe(response, success ? "Cancelado na ADV." : $"A ADV não confirmou o cancelamento ({response.Status})."));
    }

    /// <summary>
    /// Any reply messages replace the fallback even on success, one "code: description" per line;
    /// with no messages the fallback is used.
    /// </summary>
    private static string Describe(AdvAuthorizationResponse response, string fallback) =>
        response.Messages.Count == 0 ? fallback : string.Join("\n", response.Messages.Select(message => message.Code + ": " + message.Description));

    private async Task<AdvAuthorizationResponse> SendAsync<T>(string endpoint, string field, string scope, T body, CancellationToken cancellationToken)
    {
        // The endpoint is checked before the token request, so a bad endpoint setting is caught
        // without contacting the token server.
        var uri = AdvValidation.Https(endpoint, field);
        using var message = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(AdvJson.Serialize(body), Encoding.UTF8, "application/json") };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(scope, cancellationToken).ConfigureAwait(false));
        message.Headers.Add("ProviderId", configuration.ProviderId);
        // ProviderId is always sent; WebserviceId only when set.
        if (configuration.WebserviceId.Length > 0) message.Headers.Add("WebserviceId", configuration.WebserviceId);
        return AdvResponseParser.Parse(await ReadAsync(message, cancellationToken).ConfigureAwait(false));
    }

    private async Task<string> TokenAsync(string scope, CancellationToken cancellationToken)
    {
        // A cached token is reused while its stored expiry, in UTC, is still ahead.
        if (_tokens.TryGetValue(scope, out var cached) && cached.Expires > DateTime.UtcNow) return cached.Token;
        var form = new Dictionary<string, string> { ["grant_type"] = "client_credentials" };
        // A blank scope leaves the field out of the form.
        if (scope.Length > 0) form["scope"] = scope;
        using var message = new HttpRequestMessage(HttpMethod.Post, AdvValidation.Https(configuration.TokenEndpoint, "Endereço de autenticação OAuth2"));
        // ClientSecretPost puts the credentials in the form; every other method sends them in a
        // Basic header instead.
        if (configuration.TokenAuthenticationMethod == AdvTokenAuthenticationMethod.ClientSecretPost)
        {
            form["client_id"] = configuration.ClientId;
            form["client_secret"] = configuration.ClientSecret;
        }
        else
        {
            // RFC 6749 2.3.1: each part is form-encoded before the Basic pair is built.
            var pair = Uri.EscapeDataString(configuration.ClientId) + ":" + Uri.EscapeDataString(configuration.ClientSecret);
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
        }
        message.Content = new FormUrlEncodedContent(form);
        using var document = JsonDocument.Parse(await ReadAsync(message, cancellationToken).ConfigureAwait(false));
        // A missing, non-string or blank access_token throws and nothing is cached.
        if (!document.RootElement.TryGetProperty("access_token", out var token) || token.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(token.GetString()))
            throw new AdvProtocolException("A autenticação ADV não devolveu um token de acesso.");
        // Without an integer expires_in the token is taken as lasting 60 seconds. E.g. 3600 is
        // cached for 3570 seconds, 60 for 30, and 20 gives max(0, -10) = 0, so the next call
        // fetches a new token.
        var seconds = document.RootElement.TryGetProperty("expires_in", out var expires) && expires.TryGetInt32(out var value) ? value : 60;
        // Renewed a little early so a token never expires in flight.
        _tokens[scope] = (token.GetString()!, DateTime.UtcNow.AddSeconds(Math.Max(0, seconds - 30)));
        return token.GetString()!;
    }

    private async Task<string> ReadAsync(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        // The body is read before the status test, but on failure only the status code reaches the
        // exception.
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new AdvProtocolException($"A ADV recusou o pedido (HTTP {(int)response.StatusCode}). Confirme o estado externo antes de repetir.");
        return text;
    }
}
