// Stand-in for the ranking server (OnlineClient.ServerUrl) and the update server (UpdateClient.Site),
// which cannot be reached from here. One program serves both on https://127.0.0.1:443; the hosts
// file points both names at it. State lives in memory and every answer is computed from what the
// clients sent.
//   POST /sync, POST /link, GET /live (WebSocket): devices, accounts, day totals, teams, boards.
//   GET /release.json, GET /releases/{version}/MouseWalk.exe: the MouseWalk.exe in the folder given
//   as the first argument.
// Usage: mouse-walk-server RELEASE_FOLDER CERT.pem KEY.pem
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string releases = Path.GetFullPath(args[0]);
var certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);
certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, 443, o => o.UseHttps(certificate)));
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();
var ranking = new Ranking();

app.MapPost("/sync", async (HttpContext context) =>
{
    var body = await Read(context);
    var (status, reply) = ranking.Sync(Bearer(context), body);
    return Results.Json(reply, statusCode: status);
});
app.MapPost("/link", async (HttpContext context) =>
{
    var body = await Read(context);
    var (status, reply) = ranking.Link(Bearer(context), body);
    return Results.Json(reply, statusCode: status);
});
app.Map("/live", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    string id = context.Request.Query["id"], token = Bearer(context);
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[1 << 16];
    if (!ranking.Authorized(id, token))
    {
        await Send(socket, new JsonObject { ["type"] = "error", ["code"] = "UNAUTHORIZED", ["error"] = "기기 인증에 실패했어요. 다시 참여해 주세요." });
        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized", default);
        return Results.Empty;
    }
    while (socket.State == WebSocketState.Open)
    {
        using var data = new MemoryStream();
        WebSocketReceiveResult part;
        do
        {
            part = await socket.ReceiveAsync(buffer, default);
            if (part.MessageType == WebSocketMessageType.Close) return Results.Empty;
            data.Write(buffer, 0, part.Count);
        } while (!part.EndOfMessage);
        var message = JsonNode.Parse(data.ToArray()) as JsonObject;
        if (message == null || (string)message["type"] != "publish")
        {
            await Send(socket, new JsonObject { ["type"] = "error", ["code"] = "BAD_REQUEST", ["error"] = "요청을 읽지 못했어요." });
            continue;
        }
        var board = ranking.Publish(id, message["days"] as JsonArray);
        board["type"] = "board";
        board["publishAfterMilliseconds"] = 5000;
        await Send(socket, board);
    }
    return Results.Empty;
});
app.MapGet("/release.json", (HttpContext context) =>
{
    string exe = Path.Combine(releases, "MouseWalk.exe");
    byte[] bytes = File.ReadAllBytes(exe);
    string version = AssemblyName.GetAssemblyName(exe).Version.ToString();
    string notes = Path.Combine(releases, "notes.txt");
    return Results.Json(new JsonObject
    {
        ["version"] = version,
        ["url"] = "https://" + context.Request.Host.Host + "/releases/" + version + "/MouseWalk.exe",
        ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)),
        ["size"] = bytes.Length,
        ["notes"] = File.Exists(notes) ? File.ReadAllText(notes) : null
    });
});
app.MapGet("/releases/{version}/MouseWalk.exe", (string version) =>
{
    string exe = Path.Combine(releases, "MouseWalk.exe");
    if (AssemblyName.GetAssemblyName(exe).Version.ToString() != version) return Results.NotFound();
    return Results.File(File.ReadAllBytes(exe), "application/octet-stream");
});
app.Run();

static string Bearer(HttpContext context)
{
    string header = context.Request.Headers.Authorization;
    return header != null && header.StartsWith("Bearer ") ? header.Substring(7) : null;
}

static async Task<JsonObject> Read(HttpContext context)
{
    using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
    try { return JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}

static Task Send(WebSocket socket, JsonObject message)
{
    return socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default);
}
