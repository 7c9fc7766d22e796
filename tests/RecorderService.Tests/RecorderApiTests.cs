/*
 * Drives the recorder app through the fixture's in-process test server, the way a client would.
 * The tests share one xUnit collection, so they do not run in parallel. The Json, Get and Post
 * helpers fail a test on any non-success status and parse the body. CreateProfileAsync and
 * StartAsync build and start a one-device session. ReceiveAsync joins WebSocket frames into whole
 * messages. Only one session may be active at a time, so each test that starts one calls stop in a
 * finally block, and a failed test does not leave the next one facing a Conflict.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using RecorderService.Data;
using RecorderService.Data.Entities;
using RecorderService.Recording;
using RecorderService.Services;
using Xunit;

namespace RecorderService.Tests;

/// <summary>
/// The recorder as its users reach it: HTTP, the event and live-view WebSockets, the log
/// endpoints, start-up recovery and the setup endpoints, all against the real Program.
/// </summary>
[Collection("Recorder app")]
public class RecorderApiTests
{
    /// <summary>
    /// Monitor link config: the primary source at 640x480 and 10 fps. The startup test also stores
    /// it as a restored source's config.
    /// </summary>
    private static readonly object MonitorConfig = new { isPrimary = true, width = 640, height = 480, fps = 10 };
    private readonly RecorderAppFixture _app;
    private readonly HttpClient _client;

    public RecorderApiTests(RecorderAppFixture app)
    {
        _app = app;
        _client = app.CreateClient();
    }

    /// <summary>
    /// The failure message carries the status and the raw body, so a server error shows its text in
    /// the test output.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<JsonElement> Get(string url) => await Json(await _client.GetAsync(url));

    private async Task<JsonElement> Post(string url, object? body = null) =>
        await Json(await _client.PostAsJsonAsync(url, body));

    /// <summary>
    /// Wraps the fixture's polling so a timeout fails with what was awaited instead of a bare
    /// false.
    /// </summary>
    private static async Task WaitUntil(Func<Task<bool>> done, int seconds, string what) =>
        Assert.True(await RecorderAppFixture.WaitUntil(done, TimeSpan.FromSeconds(seconds)), $"Timed out after {seconds}s waiting for {what}");

    /// <summary>A device of the given type in a new profile, with only the cheap chunk outputs on.</summary>
    private async Task<(int ProfileId, int DeviceId)> CreateProfileAsync(string type, string deviceId, object config, int chunkSeconds)
    {
        // Names are made unique with a GUID, so devices and profiles left in the shared database
        // by earlier tests never clash.
        var name = $"test-{Guid.NewGuid():N}";
        var device = await Post("/api/devices", new { type, deviceId, name, isEnabled = true });
        var profile = await Post("/api/profiles", new
        {
            name, chunkDurationSeconds = chunkSeconds, createOneFpsVersion = false, create32xSpeedup = false, createWaveform = false
        });
        var (profileId, devId) = (profile.GetProperty("id").GetInt32(), device.GetProperty("id").GetInt32());
        // Linking answers 204 with no body, so it bypasses Json, which would try to parse one.
        var link = await _client.PostAsJsonAsync($"/api/profiles/{profileId}/devices/{devId}", config);
        Assert.Equal(HttpStatusCode.NoContent, link.StatusCode);
        return (profileId, devId);
    }

    private async Task<int> StartAsync(int profileId) =>
        (await Post("/api/recording/start", new { profileId })).GetProperty("sessionId").GetInt32();

    /// <summary>
    /// The test server's own WebSocket client connects in-process. Only the scheme and path of its
    /// base address are replaced.
    /// </summary>
    private Task<System.Net.WebSockets.WebSocket> ConnectAsync(string path) =>
        _app.Server.CreateWebSocketClient().ConnectAsync(
            new UriBuilder(_app.Server.BaseAddress) { Scheme = "ws", Path = path }.Uri, CancellationToken.None);

    /// <summary>
    /// Reads 64 KiB frames into a stream until EndOfMessage, so a larger message spans several
    /// reads. A close frame ends the loop early, and its type is returned with whatever bytes it
    /// carried.
    /// </summary>
    private static async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(System.Net.WebSockets.WebSocket ws, CancellationToken ct)
    {
        using var data = new MemoryStream();
        var buffer = new byte[64 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, ct);
            data.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
        return (result.MessageType, data.ToArray());
    }

    [Fact]
    public async Task Recording_RunsEndToEnd_OverHttpAlone()
    {
        // Two-second chunks, so a first chunk can appear well within the one-minute wait.
        var (profileId, deviceId) = await CreateProfileAsync("monitor", ":99", MonitorConfig, 2);

        var profileDevice = (await Get($"/api/profiles/{profileId}")).GetProperty("profileDevices").EnumerateArray().Single();
        Assert.Equal(deviceId, profileDevice.GetProperty("deviceId").GetInt32());
        Assert.Equal(":99", profileDevice.GetProperty("device").GetProperty("deviceId").GetString());
        // The link config comes back as a JSON string and has to be parsed again.
        Assert.Equal(640, JsonDocument.Parse(profileDevice.GetProperty("config").GetString()!).RootElement.GetProperty("width").GetInt32());

        var sessionId = await StartAsync(profileId);
        // Declared outside the try so the assertions after the finally block can read the stop
        // response.
        JsonElement stopped;
        try
        {
            var second = await _client.PostAsJsonAsync("/api/recording/start", new { profileId });
            Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
            Assert.Equal("A recording session is already active",
                (await second.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

            var status = await Get("/api/status");
            Assert.True(status.GetProperty("isRecording").GetBoolean());
            Assert.Equal(sessionId, status.GetProperty("sessionId").GetInt32());

            await WaitUntil(async () => (await Get($"/api/sessions/{sessionId}/chunks")).GetArrayLength() > 0, 60, "a first chunk");

            await Post("/api/recording/pause");
            Assert.True((await Get("/api/status")).GetProperty("isPaused").GetBoolean());
            await Post("/api/recording/resume");
            Assert.False((await Get("/api/status")).GetProperty("isPaused").GetBoolean());

            stopped = await Post("/api/recording/stop");
        }
        finally
        {
            // After a successful stop this second stop gets a Conflict, as the later check shows.
            // Its result is not checked, because it only matters when the try block failed.
            await _client.PostAsync("/api/recording/stop", null);
        }
        Assert.True(stopped.GetProperty("totalSeconds").GetInt32() > 0);
        var chunkCount = stopped.GetProperty("chunkCount").GetInt32();
        Assert.True(chunkCount >= 1);

        var finished = (await Get("/api/sessions?status=finished")).GetProperty("items").EnumerateArray();
        Assert.Contains(finished, s => s.GetProperty("id").GetInt32() == sessionId);
        var details = await Get($"/api/sessions/{sessionId}");
        Assert.Equal("finished", details.GetProperty("status").GetString());
        Assert.Equal(chunkCount, details.GetProperty("chunkCount").GetInt32());
        var source = (await Get($"/api/sessions/{sessionId}/sources")).EnumerateArray().Single();
        Assert.Equal("monitor", source.GetProperty("sourceType").GetString());
        Assert.True(source.GetProperty("isPrimary").GetBoolean());
        var chunks = await Get($"/api/sessions/{sessionId}/chunks");
        Assert.Equal(chunkCount, chunks.GetArrayLength());
        var chunkId = chunks[0].GetProperty("id").GetInt32();
        Assert.Equal(sessionId, (await Get($"/api/chunks/{chunkId}")).GetProperty("sessionId").GetInt32());

        // Ids of 999999 are taken to be absent from the test database.
        foreach (var unknown in new[] { "/api/devices/999999", "/api/profiles/999999", "/api/sessions/999999", "/api/chunks/999999" })
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync(unknown)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await _client.PostAsync("/api/recording/stop", null)).StatusCode);
        var unknownProfile = await _client.PostAsJsonAsync("/api/recording/start", new { profileId = 999999 });
        Assert.Equal(HttpStatusCode.Conflict, unknownProfile.StatusCode);
        Assert.Equal("Profile 999999 not found", (await unknownProfile.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task EventsSocket_ReceivesEveryEventOfARecording()
    {
        // The socket is opened before the session starts so sessionStarted is not missed. The
        // reader runs until a close frame arrives or the token cancels its receive.
        using var ws = await ConnectAsync("/ws");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(150));
        var events = new ConcurrentQueue<JsonElement>();
        var reader = Task.Run(async () =>
        {
            while (true)
            {
                var (type, data) = await ReceiveAsync(ws, cts.Token);
                if (type == WebSocketMessageType.Close)
                    return;
                events.Enqueue(JsonDocument.Parse(data).RootElement);
            }
        });
        var (profileId, _) = await CreateProfileAsync("monitor", ":99", MonitorConfig, 2);

        var sessionId = await StartAsync(profileId);
        // Events of other sessions (e.g. a post-processing still running) are left out.
        var seen = () => events
            .Where(e => e.TryGetProperty("sessionId", out var id) ? id.ValueKind == JsonValueKind.Number && id.GetInt32() == sessionId : e.GetProperty("evt").GetString() == "status")
            .Select(e => e.GetProperty("evt").GetString()!)
            .ToHashSet();
        try
        {
            // The pause waits for a chunk so that chunkReady is seen before the session is paused
            // and stopped.
            await WaitUntil(() => Task.FromResult(seen().Contains("chunkReady")), 60, "chunkReady");
            // A second pause while the first is under way does nothing.
            await Task.WhenAll(Post("/api/recording/pause"), Post("/api/recording/pause"));
            await Post("/api/recording/resume");
            await Post("/api/recording/stop");
        }
        finally
        {
            await _client.PostAsync("/api/recording/stop", null);
        }

        string[] expected =
        [
            "sessionStarted", "status", "chunkReady", "sessionPaused", "sessionResumed", "sessionStopped",
            "sessionPostProcessingStarted", "sessionPostProcessingCompleted"
        ];
        // Post-processing events come after stop, so the test polls for up to 120 s. It quits
        // early once the reader has ended, because no more events can arrive then.
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (expected.Except(seen()).Any() && DateTime.UtcNow < deadline && !reader.IsCompleted)
            await Task.Delay(250);
        Assert.Empty(expected.Except(seen()));
        // Exactly one sessionPaused for this session proves the concurrent pause requests did not
        // both act.
        Assert.Single(events, e => e.GetProperty("evt").GetString() == "sessionPaused" && e.GetProperty("sessionId").GetInt32() == sessionId);
        Assert.DoesNotContain(events, e => e.GetProperty("evt").GetString() == "error");
        // Cancelling ends the reader task, whose receive is still waiting on the open socket.
        cts.Cancel();
    }

    [Fact]
    public async Task LiveView_StreamsFragmentedMp4_OfAnActiveSourceOnly()
    {
        // An unknown source id gets a close frame, and its description states why.
        using (var inactive = await ConnectAsync("/ws/live/999999"))
        {
            var (type, _) = await ReceiveAsync(inactive, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
            Assert.Equal(WebSocketMessageType.Close, type);
            Assert.Equal("Source recording is not active", inactive.CloseStatusDescription);
        }

        // The camera device path is made unique with a GUID. With 60-second chunks, the live view
        // is checked while the first chunk is still being recorded.
        var (profileId, _) = await CreateProfileAsync("camera", $"/dev/video-{Guid.NewGuid():N}", new { isPrimary = true }, 60);
        var sessionId = await StartAsync(profileId);
        try
        {
            var sourceId = (await Get($"/api/sessions/{sessionId}/sources"))[0].GetProperty("id").GetInt32();
            using var live = await ConnectAsync($"/ws/live/{sourceId}");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            byte[] data;
            WebSocketMessageType type;
            // Text frames are skipped until the first binary one. A close frame fails the test
            // because it means the stream ended with no media.
            do
            {
                (type, data) = await ReceiveAsync(live, cts.Token);
                Assert.NotEqual(WebSocketMessageType.Close, type);
            } while (type != WebSocketMessageType.Binary);
            // An MP4 stream starts with a box whose bytes 0–3 hold its size and bytes 4–7 its
            // type, "ftyp".
            Assert.Equal("ftyp", Encoding.ASCII.GetString(data, 4, 4));
        }
        finally
        {
            await _client.PostAsync("/api/recording/stop", null);
        }
    }

    [Fact]
    public async Task Logs_TailReturnsNewestConsoleLines_AndStreamDeliversNewOnes()
    {
        // The GUID marker keeps this test from matching lines that other tests wrote to the shared
        // console.
        var marker = $"log-test-{Guid.NewGuid():N}";
        // Other threads may log between the writes and the request, so a few tries are allowed.
        var newest = false;
        // Each attempt writes "marker attempt.0" to "marker attempt.4" and succeeds if the tail
        // holds exactly those in order. On attempt 1, for example, lines[2] must end in "marker
        // 1.2" and begin with a timestamp such as "[12:34:56.789] ".
        for (var attempt = 0; attempt < 3 && !newest; attempt++)
        {
            for (var i = 0; i < 5; i++)
                Console.WriteLine($"{marker} {attempt}.{i}");
            var logs = await Get("/api/logs?tail=5");
            // The count is checked on every attempt, because tail=5 must return five lines even
            // when other output interleaves.
            Assert.Equal(5, logs.GetProperty("count").GetInt32());
            var lines = logs.GetProperty("lines").EnumerateArray().Select(l => l.GetString()!).ToArray();
            newest = lines.Length == 5 && Enumerable.Range(0, 5)
                .All(i => Regex.IsMatch(lines[i], $@"^\[\d\d:\d\d:\d\d\.\d{{3}}\] .*{marker} {attempt}\.{i}$"));
        }
        Assert.True(newest, "tail=5 did not return the five newest console lines");

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // ResponseHeadersRead lets the call complete as soon as headers arrive, instead of waiting
        // for the end of a body that never ends.
        var responseTask = _client.GetAsync("/api/logs/stream", HttpCompletionOption.ResponseHeadersRead, cts.Token);
        // The stream answers with its first line, so lines are written until it does.
        while (!responseTask.IsCompleted && !cts.IsCancellationRequested)
        {
            Console.WriteLine($"{marker} waking the stream");
            await Task.WhenAny(responseTask, Task.Delay(200));
        }
        // WaitAsync bounds the wait by the same 20-second token when the loop ended through
        // cancellation.
        using var response = await responseTask.WaitAsync(cts.Token);
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        // Written after the headers arrived, so it must reach the client as a new event in the
        // stream.
        Console.WriteLine($"{marker} streamed");
        using var stream = new StreamReader(await response.Content.ReadAsStreamAsync(cts.Token));
        string? line;
        do
        {
            line = await stream.ReadLineAsync(cts.Token);
        } while (line is not null && !Regex.IsMatch(line, $@"^data: \[.*{marker} streamed$"));
        Assert.NotNull(line);
    }

    [Fact]
    public async Task Startup_FinishesInterruptedSessions_AndRestoresThePausedOne()
    {
        // The restarted app reads the same database and its recovery acts on it, so nothing may be
        // recording when the test begins.
        Assert.False((await Get("/api/status")).GetProperty("sessionId").ValueKind == JsonValueKind.Number, "the app must be idle");
        int interruptedId, pausedId;
        string basePath;
        using (var scope = _app.Services.CreateScope())
        {
            var sessions = scope.ServiceProvider.GetRequiredService<SessionService>();
            // Created through the services rather than HTTP, so no recorder is running for them,
            // as after a crash. The "interrupted" session is never touched again.
            interruptedId = (await sessions.CreateAsync(null, "interrupted")).Id;
            pausedId = (await sessions.CreateAsync(null, "paused")).Id;
            // A monitor source paused after its chunk 3 was saved.
            var name = $"restored-{Guid.NewGuid():N}";
            var device = await scope.ServiceProvider.GetRequiredService<DeviceService>()
                .CreateOrUpdateAsync(new DeviceCreateRequest("monitor", ":99", name, IsEnabled: true));
            // The helper's path is stored as the source's base path, so the resumed recording
            // writes its next chunk where the test looks for it.
            basePath = scope.ServiceProvider.GetRequiredService<FfmpegHelper>().GetSourceOutputPath(pausedId, "monitor", name);
            var source = await sessions.CreateSourceRecordingAsync(pausedId, device.Id, "monitor", name, basePath,
                JsonSerializer.Serialize(MonitorConfig), isPrimary: true);
            // Chunk 3 is saved as already processed, so resuming must continue the sequence at 4
            // and not restart at 1.
            await scope.ServiceProvider.GetRequiredService<ChunkService>().SaveAsync(new Chunk
            {
                SessionId = pausedId, SourceRecordingId = source.Id, Sequence = 3, IsProcessed = true, RecordedAt = DateTime.UtcNow
            });
            // The paused state is written straight to the entity, since no running recorder exists
            // to pause.
            var db = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();
            var paused = await db.Sessions.FindAsync(pausedId);
            paused!.Status = "paused";
            paused.PausedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        // An unchanged builder starts a second host of the same app over the same database, so its
        // start-up recovery sees the rows written above.
        await using var restarted = _app.WithWebHostBuilder(_ => { });
        var client = restarted.CreateClient();
        try
        {
            var interrupted = await Json(await client.GetAsync($"/api/sessions/{interruptedId}"));
            Assert.Equal("finished", interrupted.GetProperty("status").GetString());
            var status = await Json(await client.GetAsync("/api/status"));
            Assert.True(status.GetProperty("isPaused").GetBoolean());
            Assert.Equal(pausedId, status.GetProperty("sessionId").GetInt32());
            Assert.Equal(1, status.GetProperty("activeSources").GetInt32());

            status = await Json(await client.PostAsync("/api/recording/resume", null));
            Assert.True(status.GetProperty("isRecording").GetBoolean());
            Assert.Equal(1, status.GetProperty("activeSources").GetInt32());
            // The chunk file is the base path without its extension, plus a four-digit zero-padded
            // sequence: "dir/name.ext" gives "dir/name_0004.ts".
            var nextChunk = Path.ChangeExtension(basePath, null) + "_0004.ts";
            await WaitUntil(() => Task.FromResult(File.Exists(nextChunk)), 60, "the chunk after the restored one");
            await Json(await client.PostAsync("/api/recording/stop", null));
            var sequences = (await Json(await client.GetAsync($"/api/sessions/{pausedId}/chunks"))).EnumerateArray()
                .Select(c => c.GetProperty("sequence").GetInt32());
            // Exactly 3 and 4 shows the restored chunk was kept and the resumed recording numbered
            // on from it.
            Assert.Equal([3, 4], sequences.Order());
        }
        finally
        {
            // Stops the restarted host's session, which the original client cannot reach.
            await client.PostAsync("/api/recording/stop", null);
        }
    }

    [Fact]
    public async Task Setup_ReportsReady_AndRejectsAWrongPostgresPassword()
    {
        var status = await Get("/api/setup/status");
        Assert.Equal(0, status.GetProperty("state").GetInt32()); // SetupState.Ready
        Assert.Equal(_app.DatabaseName, status.GetProperty("databaseName").GetString());

        // Post asserts a success status, so a failed setup must still answer 2xx and report the
        // failure in its body.
        var result = await Post("/api/setup", new { postgresPassword = $"wrong-{Guid.NewGuid():N}" });
        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Equal("PostgreSQL requires a password for the postgres user.", result.GetProperty("error").GetString());
        // A rejected setup moves the reported state to failed, even though the app keeps serving
        // with its existing database.
        Assert.Equal(3, (await Get("/api/setup/status")).GetProperty("state").GetInt32()); // SetupState.SetupFailed
    }
}
