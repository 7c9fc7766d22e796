// Stand-in for the separate Dashboard service, which is not in this repository. It listens on the
// Dashboard port (dev port with --dev), accepts the log WebSocket /ws and POST /api/notify-status,
// prints every register, log, log-batch, status and critical-alert message it gets, and does
// nothing more.
using System.Net.WebSockets;
using System.Text.Json;
using Catalog.Dashboard;

var port = args.Contains("--dev") ? Ports.Dashboard + Ports.DevOffset : Ports.Dashboard;
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://localhost:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

static string? Str(JsonElement e, string name) =>
  e.TryGetProperty(name, out var v) ? v.ToString() : null;

static void PrintLog(string serviceId, JsonElement m) =>
  Console.WriteLine($"[log] {serviceId} {Str(m, "timestamp")} [{Str(m, "level")}] ({Str(m, "source")}) {Str(m, "message")}");

app.Map("/ws", async (HttpContext ctx) => {
  if (!ctx.WebSockets.IsWebSocketRequest) {
    ctx.Response.StatusCode = 400;
    return;
  }
  using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
  var serviceId = "(unregistered)";
  var buffer = new byte[64 * 1024];
  using var frame = new MemoryStream();
  try {
    while (ws.State == WebSocketState.Open) {
      var r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
      if (r.MessageType == WebSocketMessageType.Close) {
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        break;
      }
      frame.Write(buffer, 0, r.Count);
      if (!r.EndOfMessage) continue;

      using var doc = JsonDocument.Parse(frame.ToArray());
      frame.SetLength(0);
      var f = doc.RootElement;
      switch (Str(f, "type")) {
        case "register":
          serviceId = Str(f, "serviceId") ?? serviceId;
          Console.WriteLine($"[register] {serviceId} as {Str(f, "role")}");
          break;
        case "log":
          PrintLog(serviceId, f);
          break;
        case "log-batch":
          foreach (var m in f.GetProperty("messages").EnumerateArray()) PrintLog(serviceId, m);
          break;
      }
    }
  } catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) {
    // The service went away without a close frame.
  }
  Console.WriteLine($"[disconnect] {serviceId}");
});

app.MapPost("/api/notify-status", (JsonElement body) => {
  if (Str(body, "type") == "critical-alert") {
    Console.WriteLine($"[alert] {Str(body, "serviceId")} {Str(body, "alertType")}: {Str(body, "message")}");
  } else {
    Console.WriteLine($"[status] {Str(body, "serviceId")} is {Str(body, "status")}");
  }
  return Results.Ok();
});

Console.WriteLine($"Dashboard stand-in listening on http://localhost:{port}");
app.Run();
