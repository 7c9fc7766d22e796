using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Catalog.Dashboard;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace RecorderService.Tests;

/// <summary>
/// Both tests listen on the dev Dashboard port, so they share a collection and never run at once.
/// </summary>
[Collection("Dashboard dev port")]
public class DashboardClientTests
{
    /// <summary>
    /// Each wait fails the test after ten seconds instead of hanging.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static async Task<WebApplication> StartDashboardAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // This is the port the client and notifier use with isDevMode true.
        builder.WebHost.UseUrls($"http://localhost:{Ports.Dashboard + Ports.DevOffset}");
        var app = builder.Build();
        app.UseWebSockets();
        map(app);
        await app.StartAsync();
        return app;
    }

    private static string Describe(JsonElement m) =>
        $"{m.GetProperty("level")} {m.GetProperty("message")} {m.GetProperty("source")}";

    [Fact]
    public async Task LogClient_RegistersFirst_ThenSendsLogBatchAndLogFrames()
    {
        var frames = Channel.CreateUnbounded<JsonElement>();
        await using var client = new DashboardLogClient("test-service", isDevMode: true);
        // Queued while no Dashboard listens, so both go out together once the retry connects.
        client.Send("warn", "first");
        client.Send("error", "second", "ui");

        // Each receive is treated as one whole message, so a frame must fit in 64 KiB and arrive
        // in a single read. Clone gives an element that outlives its JsonDocument.
        await using var app = await StartDashboardAsync(a => a.Map("/ws", async (HttpContext ctx) =>
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                if (r.MessageType == WebSocketMessageType.Close)
                    break;
                frames.Writer.TryWrite(JsonDocument.Parse(buffer.AsMemory(0, r.Count)).RootElement.Clone());
            }
        }));

        // The register frame must come before anything that was queued.
        var register = await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal("register", register.GetProperty("type").GetString());
        Assert.Equal("logger", register.GetProperty("role").GetString());
        Assert.Equal("test-service", register.GetProperty("serviceId").GetString());

        // Queued entries arrive as one log-batch in send order; an entry sent without a source
        // gets "backend".
        var batch = await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal("log-batch", batch.GetProperty("type").GetString());
        Assert.Equal(new[] { "warn first backend", "error second ui" },
            batch.GetProperty("messages").EnumerateArray().Select(Describe));

        // Once the client is connected, a single entry goes out as a plain "log" frame with its
        // own timestamp.
        client.Send("info", "third");
        var log = await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal("log", log.GetProperty("type").GetString());
        Assert.Equal("info third backend", Describe(log));
        Assert.True(DateTimeOffset.TryParse(log.GetProperty("timestamp").GetString(), out _));
    }

    [Fact]
    public async Task Notifier_PostsStatusAndCriticalAlert_ToNotifyStatus()
    {
        var bodies = Channel.CreateUnbounded<string>();
        await using var app = await StartDashboardAsync(a => a.MapPost("/api/notify-status", async (HttpContext ctx) =>
        {
            bodies.Writer.TryWrite(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            return Results.Ok();
        }));
        // Initialize points the notifier at the dev Dashboard port.
        DashboardNotifier.Initialize(isDevMode: true);

        // The posted body is compared as exact text, so property order and names matter; 1234 does
        // not appear in it.
        DashboardNotifier.NotifyStatus("test-service", 1234, "offline");
        Assert.Equal("""{"serviceId":"test-service","status":"offline"}""",
            await bodies.Reader.ReadAsync().AsTask().WaitAsync(Wait));

        DashboardNotifier.SendCriticalAlert("test-service", "camera died");
        // alertType is "recording-failed" and only the message comes from the caller.
        Assert.Equal("""{"serviceId":"test-service","type":"critical-alert","alertType":"recording-failed","message":"camera died"}""",
            await bodies.Reader.ReadAsync().AsTask().WaitAsync(Wait));
    }
}

public class LogWriterTests
{
    [Fact]
    public void LogWriter_StampsLinesIntoBuffer_SkipsBlankLines_AndRingKeepsTheLast()
    {
        var inner = new StringWriter();
        // The writes produce "one", "two", "three" and "four" plus two blank lines. Blank lines
        // are skipped, and capacity 3 keeps only the last three.
        var buffer = new LogBuffer(capacity: 3);
        var writer = new LogWriter(inner, buffer);

        writer.WriteLine("one");
        writer.WriteLine();
        // Both "\r\n" and "\n" end a line, and the empty line between them is dropped.
        writer.Write("two\r\n\nthree\n");
        writer.WriteLine("four");

        var lines = buffer.GetSnapshot();
        Assert.All(lines, l => Assert.Matches(@"^\[\d{2}:\d{2}:\d{2}\.\d{3}\] ", l));
        // Index 15 skips the "[hh:mm:ss.fff] " stamp, which is 15 characters long.
        Assert.Equal(new[] { "two", "three", "four" }, lines.Select(l => l[15..]));
        // The inner writer still gets "one", although the ring no longer holds it.
        Assert.Contains("] one", inner.ToString());
    }
}
