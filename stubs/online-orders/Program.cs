// Stand-in for the company's online ordering API that OnlineOrderManager calls (the POS options'
// online ordering address and key). Usage: OnlineOrders <port> [orders file] [decisions file].
// Each company of the orders file has its API key (X-Api-Key) and its orders; the orders with a
// pending line are listed (employee orders only of the shift asked for), a decision on the order's
// current version marks its lines accepted or rejected, and every decision is appended to the
// decisions file (one JSON line each).
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = int.Parse(args[0]);
var data = JsonNode.Parse(File.ReadAllText(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "orders.json")))!;
var decisions = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "online-orders-decisions.jsonl");
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"online-orders on port {port}, decisions in {decisions}");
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

(int, JsonNode) Answer(HttpListenerRequest request)
{
    var key = request.Headers["X-Api-Key"] ?? "";
    var company = data["companies"]!.AsArray().FirstOrDefault(value => key.Length > 0 && (string?)value!["apiKey"] == key);
    if (company is null) return (401, Message("Chave API inválida."));
    var path = request.Url!.AbsolutePath;
    if (path == "/health") return (200, new JsonObject { ["status"] = "ok" });
    var route = Regex.Match(path, @"^/companies/(\d+)/orders(?:/([^/]+)/decision)?$");
    if (!route.Success) return (404, Message("Recurso desconhecido."));
    if (route.Groups[1].Value != company["id"]!.ToString()) return (403, Message("A chave não é desta empresa."));
    var orders = company["orders"]!.AsArray();
    if (!route.Groups[2].Success)
    {
        var shift = request.QueryString["shift"];
        return (200, new JsonArray(orders.Where(order => order!["lines"]!.AsArray().Any(line => (string?)line!["status"] == "Pending")
                && (shift is null || (string?)order["channel"] != "Employee" || order["shiftId"]!.ToString() == shift))
            .Select(order => order!.DeepClone()).ToArray()));
    }
    if (request.HttpMethod != "POST") return (405, Message("Use POST."));
    var id = Uri.UnescapeDataString(route.Groups[2].Value);
    var target = orders.FirstOrDefault(order => (string?)order!["id"] == id);
    if (target is null) return (404, Message($"O pedido {id} não existe."));
    JsonNode decision;
    try { decision = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd())!; }
    catch (JsonException) { return (400, Message("Decisão JSON inválida.")); }
    if ((int?)decision["version"] != (int)target["version"]!) return (409, Message($"O pedido {id} foi alterado; actualize a lista."));
    foreach (var (field, status) in new[] { ("acceptedLineIds", "Accepted"), ("rejectedLineIds", "Rejected") })
        foreach (var lineId in decision[field]?.AsArray() ?? [])
            if (target["lines"]!.AsArray().FirstOrDefault(line => (string?)line!["id"] == (string?)lineId) is { } line) line["status"] = status;
    target["version"] = (int)target["version"]! + 1;
    File.AppendAllText(decisions, decision.ToJsonString() + Environment.NewLine);
    return (200, target.DeepClone());
}

static JsonObject Message(string message) => new() { ["message"] = message };
