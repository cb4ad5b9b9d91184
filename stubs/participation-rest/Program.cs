// Stand-in for a co-payment entity's REST authorisation API, which GenericRestParticipationProvider calls.
// Usage: ParticipationRest <port> [entities file]. Approves per entity the lowest of the amount asked,
// the entity's percentage of the document total and its limit.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "entities.txt");
var entities = File.ReadAllLines(file)
    .Where(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith('#'))
    .Select(line => line.Split(';'))
    .ToDictionary(parts => parts[0].Trim(), parts => (
        Percent: decimal.Parse(parts[1], CultureInfo.InvariantCulture),
        Limit: decimal.Parse(parts[2], CultureInfo.InvariantCulture),
        Key: parts.Length > 3 ? parts[3].Trim() : ""), StringComparer.OrdinalIgnoreCase);
var issued = 0;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"participation-rest on port {port}");
while (true)
{
    var context = listener.GetContext();
    var (status, answer) = Answer(context.Request);
    var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, JsonObject) Answer(HttpListenerRequest request)
{
    if (request.HttpMethod != "POST") return (405, new() { ["message"] = "Use POST." });
    JsonNode? body;
    try { body = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd()); }
    catch (JsonException) { return (400, new() { ["message"] = "Pedido JSON inválido." }); }
    var code = (string?)body?["entityCode"] ?? "";
    if (!entities.TryGetValue(code, out var entity)) return (200, Refused($"Entidade {code} desconhecida."));
    if (entity.Key.Length > 0 && request.Headers["X-Api-Key"] != entity.Key) return (401, new() { ["message"] = "Chave API inválida." });
    if (string.IsNullOrWhiteSpace((string?)body?["beneficiaryReference"])) return (200, Refused("Indique o número de beneficiário."));
    var total = (decimal?)body?["documentTotal"] ?? 0m;
    var asked = (decimal?)body?["requestedAmount"] ?? 0m;
    var approved = Math.Min(asked, Math.Round(total * entity.Percent / 100m, 2, MidpointRounding.AwayFromZero));
    if (entity.Limit > 0) approved = Math.Min(approved, entity.Limit);
    if (approved <= 0) return (200, Refused("Sem valor a comparticipar."));
    return (200, new()
    {
        ["approved"] = true,
        ["approvedAmount"] = approved,
        ["authorizationCode"] = $"AUT-{code.ToUpperInvariant()}-{Interlocked.Increment(ref issued):000000}",
        ["message"] = approved < asked ? $"Aprovado {approved.ToString("N2", CultureInfo.GetCultureInfo("pt-PT"))} Kz de {asked.ToString("N2", CultureInfo.GetCultureInfo("pt-PT"))} Kz." : "Aprovado."
    });
}

static JsonObject Refused(string message) => new() { ["approved"] = false, ["approvedAmount"] = 0, ["message"] = message };
