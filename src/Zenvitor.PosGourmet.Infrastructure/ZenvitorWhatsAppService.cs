using System.Net.Http;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Sends text messages through the company's WhatsApp gateway, whose address and key are the ERP
/// POS settings WhatsApp.Endereco and WhatsApp.Chave (read on every send, as the other options).
/// </summary>
public sealed class ZenvitorWhatsAppService(ZenvitorErpConfiguration configuration)
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The number in international digits; a 9-digit number starting with 9 is an Angolan mobile
    /// and gets 244. Throws ArgumentException with the reason when it can't be a WhatsApp number.
    /// Example: "923 456 789" gives 244923456789.
    /// </summary>
    public static string NormalizePhone(string? phone)
    {
        string digits = new((phone ?? "").Where(c => !char.IsWhiteSpace(c) && c is not ('-' or '.' or '(' or ')')).ToArray());
        if (digits.Length == 0) throw new ArgumentException("O cliente não tem número de telefone.");
        if (digits.StartsWith("+")) digits = digits.Substring(1);
        else if (digits.StartsWith("00")) digits = digits.Substring(2);
        else if (digits.Length == 9 && digits[0] == '9') digits = "244" + digits;
        if (!digits.All(char.IsDigit) || digits.Length is < 10 or > 15 || digits.StartsWith("244") && (digits.Length != 12 || digits[3] != '9'))
            throw new ArgumentException($"O número {phone!.Trim()} não é um telemóvel válido para WhatsApp.");
        return digits;
    }

    public async Task SendTextAsync(string phone, string text)
    {
        ErpWhatsAppSettings settings = new AccessErpPosSettingsManager(configuration).Read().WhatsApp;
        if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.GatewayUrl))
            throw new InvalidOperationException("O envio por WhatsApp não está activo nas configurações POS do Zenvitor ERP.");
        using HttpRequestMessage request = new(HttpMethod.Post, settings.GatewayUrl)
        {
            Content = new FormUrlEncodedContent([new("to", NormalizePhone(phone)), new("text", text)])
        };
        request.Headers.Add("X-Api-Key", settings.ApiKey);
        using HttpResponseMessage response = await Client.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"O gateway WhatsApp recusou a mensagem ({(int)response.StatusCode}): "
                + await response.Content.ReadAsStringAsync().ConfigureAwait(false));
    }
}
