// Stand-in for the company's WhatsApp gateway, which ZenvitorWhatsAppService posts to.
// Usage: WhatsAppGateway <port> <key> <messages file>. Takes form posts (to, text) carrying the key in
// X-Api-Key and appends each accepted message to the file as one JSON line; refuses a wrong key (401)
// and a number that is not 10 to 15 digits (400).
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

var port = int.Parse(args[0]);
var key = args[1];
var file = args[2];
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"whatsapp gateway on port {port}");
while (true)
{
    var context = listener.GetContext();
    var (status, answer) = Answer(context.Request);
    var bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.StatusCode = status;
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, string) Answer(HttpListenerRequest request)
{
    if (request.HttpMethod != "POST") return (405, "Use POST.");
    if (request.Headers["X-Api-Key"] != key) return (401, "Chave inválida.");
    var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
    var to = form["to"] ?? "";
    if (to.Length is < 10 or > 15 || !to.All(char.IsAsciiDigit)) return (400, $"Número inválido: {to}");
    var id = Guid.NewGuid().ToString("N");
    File.AppendAllText(file, JsonSerializer.Serialize(new { id, to, text = form["text"] ?? "" }) + "\n");
    return (200, id);
}
