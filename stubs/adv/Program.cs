// Stand-in for the ADV insurer API (OAuth2 client-credentials token, eligibility, invoices and
// notes) over HTTPS on 127.0.0.1: the port is the first argument; an optional second argument is a
// file to write its self-signed certificate to. Coverage comes from coverage.txt.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

// In this stub a token is never removed from the set, so it stays valid for the whole run,
// although the reply gives expires_in as 3600 seconds, which OAuth 2.0 defines as the token's
// lifetime.
var port = int.Parse(args[0]);
var rows = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "coverage.txt"))
    .Where(line => line.Length > 0 && line[0] != '#').Select(line => line.Split(';')).ToList();
var clients = rows.Where(r => r[0] == "client").ToDictionary(r => r[1], r => r[2]);
var members = rows.Where(r => r[0] == "member").ToDictionary(r => (r[1], r[2]), r => r[3]);
var acts = rows.Where(r => r[0] == "act").ToDictionary(r => (r[1], r[2]), r => (Share: decimal.Parse(r[3]), Max: decimal.Parse(r[4])));
var tokens = new HashSet<string>();
var reservations = new Dictionary<string, JsonObject>();
var claims = new Dictionary<string, JsonObject>();
var notes = new HashSet<(string, string)>();
var sequence = 1000;

// HttpListener has no TLS on Linux, so it listens on a private port behind an SslStream relay.
var inner = new TcpListener(IPAddress.Loopback, 0);
inner.Start();
var innerPort = ((IPEndPoint)inner.LocalEndpoint).Port;
inner.Stop();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{innerPort}/");
listener.Start();
using var rsa = RSA.Create(2048);
var certificateRequest = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
names.AddDnsName("localhost");
// Mono checks the name asked for only against DNS names, so the address stands as one too.
names.AddDnsName("127.0.0.1");
certificateRequest.CertificateExtensions.Add(names.Build());
var certificate = certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
if (args.Length > 1) File.WriteAllText(args[1], certificate.ExportCertificatePem());
var front = new TcpListener(IPAddress.Loopback, port);
front.Start();
_ = Task.Run(async () => { while (true) _ = Relay(await front.AcceptTcpClientAsync()); });
Console.WriteLine($"ADV stand-in on https://127.0.0.1:{port}/");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

async Task Relay(TcpClient client)
{
    using (client)
    {
        try
        {
            using var ssl = new SslStream(client.GetStream());
            await ssl.AuthenticateAsServerAsync(certificate);
            using var back = new TcpClient();
            await back.ConnectAsync(IPAddress.Loopback, innerPort);
            var stream = back.GetStream();
            await Task.WhenAny(ssl.CopyToAsync(stream), stream.CopyToAsync(ssl));
        }
        catch (Exception) { }
    }
}

void Handle(HttpListenerContext context)
{
    int status;
    JsonNode body;
    try
    {
        var text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
        lock (tokens) (status, body) = Route(context.Request, text);
    }
    catch (Exception exception) { (status, body) = (400, Error(exception.Message)); }
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, JsonNode) Route(HttpListenerRequest request, string text)
{
    var path = request.Url!.AbsolutePath;
    if (request.HttpMethod != "POST") return (405, Error("Use POST."));
    if (path == "/oauth/token") return Token(request, text);
    var authorization = request.Headers["Authorization"] ?? "";
    if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization[7..])) return (401, Error("Token inválido."));
    var json = JsonNode.Parse(text)!.AsObject();
    string Text(string name) => (string?)json[name] ?? "";
    switch (path)
    {
        case "/eligibility":
            var code = "E" + ++sequence;
            return (200, Envelope(reservations[code] = Assess(json, code, "requestedAmount", null, null)));
        case "/claims":
            var reservation = reservations.GetValueOrDefault(Text("authorizationCode"));
            var refusal = reservation is null || (string?)reservation["status"] is not ("APPROVED" or "PARTIALLY_APPROVED") || !Same(reservation, json)
                ? "Elegibilidade desconhecida, recusada ou cancelada." : null;
            code = "F" + ++sequence;
            return (200, Envelope(claims[code] = Assess(json, code, "requestedAmount", refusal, Text("authorizationCode"))));
        case "/claims/update":
            if (!claims.TryGetValue(Text("code"), out var claim) || (string?)claim["status"] == "CANCELLED" || !Same(claim, json)) return (404, Error("Factura desconhecida ou cancelada."));
            return (200, Envelope(claims[Text("code")] = Assess(json, Text("code"), "invoiceAmount", null, Text("authorizationCode"))));
        case "/eligibility/cancel":
        case "/claims/cancel":
            var store = path == "/claims/cancel" ? claims : reservations;
            if (!store.TryGetValue(Text("claimCode"), out claim) || !Same(claim, json)) return (404, Error("Código ADV desconhecido."));
            claim["status"] = "CANCELLED";
            return (200, Envelope(claim));
        case "/claims/notes":
            if (!claims.TryGetValue(Text("claimCode"), out claim) || !Same(claim, json)) return (404, Error("Factura desconhecida."));
            var reply = claim.DeepClone().AsObject();
            reply["claimMessageList"] = (string?)claim["status"] == "CANCELLED" ? Messages(("N02", "Factura cancelada; a nota não foi registada.", "F"))
                : !notes.Add((Text("claimCode"), Text("numNota"))) ? Messages(("N03", "Nota já registada.", "F"))
                : Messages(("N01", $"{Text("tipoNota")} {Text("numNota")} registada.", "I"));
            return (200, Envelope(reply));
    }
    return (404, Error("Endpoint desconhecido."));
}

(int, JsonNode) Token(HttpListenerRequest request, string text)
{
    var form = text.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
        .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair.ElementAtOrDefault(1) ?? ""));
    var (id, secret) = (form.GetValueOrDefault("client_id"), form.GetValueOrDefault("client_secret"));
    var basic = request.Headers["Authorization"];
    if (basic?.StartsWith("Basic ") == true)
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..])).Split(':', 2);
        (id, secret) = (Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair[1]));
    }
    // A wrong grant_type gets 401 invalid_client here, unlike OAuth 2.0, which names that case
    // unsupported_grant_type.
    if (form.GetValueOrDefault("grant_type") != "client_credentials" || id is null || clients.GetValueOrDefault(id) != secret)
        return (401, new JsonObject { ["error"] = "invalid_client" });
    var token = Guid.NewGuid().ToString("N");
    tokens.Add(token);
    return (200, new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
}

// Prices every line from the coverage table; a line is refused for an unknown member or act, or
// an amount above the act's highest line amount.
JsonObject Assess(JsonObject request, string code, string amountField, string? refusal, string? authorization)
{
    var (payer, member) = ((string)request["payerCode"]!, (string)request["memberCode"]!);
    refusal ??= members.ContainsKey((payer, member)) ? null : "Beneficiário desconhecido para esta seguradora.";
    var lines = new JsonArray();
    decimal approvedTotal = 0m, memberTotal = 0m;
    var approvedLines = 0;
    foreach (var line in request["claimLineList"]!.AsArray())
    {
        var act = (string)line!["medicalActCode"]!;
        var amount = (decimal)line[amountField]!["value"]!;
        var known = acts.TryGetValue((payer, act), out var cover);
        var reason = refusal ?? (!known ? "Acto não coberto pela seguradora." : amount > cover.Max ? "Montante acima do limite da linha." : null);
        var approved = reason is null ? Math.Round(amount * cover.Share / 100m, 2, MidpointRounding.AwayFromZero) : 0m;
        if (reason is null) approvedLines++;
        approvedTotal += approved;
        memberTotal += amount - approved;
        lines.Add(new JsonObject
        {
            ["sequence"] = (string)line["sequence"]!, ["medicalActCode"] = act, ["status"] = reason is null ? "APPROVED" : "DENIED",
            ["requestedUnits"] = (decimal)line["requestedUnits"]!, ["requestedAmount"] = Amount(amount), ["approvedAmount"] = Amount(approved),
            ["memberShareAmount"] = Amount(amount - approved), ["claimLineMessageList"] = reason is null ? new JsonArray() : Messages(("L01", reason, "F"))
        });
    }
    return new JsonObject
    {
        ["code"] = code, ["status"] = approvedLines == 0 ? "REJECTED" : approvedLines == lines.Count ? "APPROVED" : "PARTIALLY_APPROVED",
        ["payerCode"] = payer, ["memberCode"] = member, ["localCode"] = (string)request["localCode"]!,
        ["providerReference"] = (string?)request["providerReference"], ["authorizationCode"] = authorization ?? code,
        ["memberName"] = members.GetValueOrDefault((payer, member)), ["totalApprovedAmount"] = Amount(approvedTotal),
        ["totalMemberShareAmount"] = Amount(memberTotal), ["claimLineList"] = lines,
        ["claimMessageList"] = refusal is null ? new JsonArray() : Messages(("M01", refusal, "F"))
    };
}

bool Same(JsonObject stored, JsonObject request) =>
    new[] { "payerCode", "memberCode", "localCode" }.All(name => (string?)stored[name] == (string?)request[name]);

JsonObject Amount(decimal value) => new() { ["value"] = value, ["currency"] = "AOA" };

JsonArray Messages(params (string Code, string Description, string Severity)[] messages) =>
    new(messages.Select(m => (JsonNode)new JsonObject { ["code"] = m.Code, ["description"] = m.Description, ["severity"] = m.Severity }).ToArray());

JsonObject Envelope(JsonObject claim) => new()
{
    ["result"] = "success",
    ["payload"] = new JsonObject { ["status"] = "SUCCESS", ["eventpayload"] = new JsonObject { ["claimCode"] = (string)claim["code"]!, ["claim"] = new JsonArray(claim.DeepClone()) } }
};

JsonObject Error(string message) => new() { ["result"] = "error", ["message"] = message };
