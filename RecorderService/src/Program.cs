/*
 * Builds the recorder's web host: logging, settings, services, the database, and the HTTP and
 * WebSocket API. At startup it tries to connect to the database, then tries automatic setup. If
 * both fail, setupStatus stays SetupRequired until POST /api/setup succeeds. Only then does
 * StartRecorderAsync bring up the recording services. Recording commands answer 409 on an
 * InvalidOperationException, and lookups answer 404 on null or false. On shutdown, live streams
 * are cancelled and the Dashboard is told the recorder is offline.
 */
using System.Text.Json.Serialization;
using Catalog.Dashboard;
using Catalog.DatabaseSetup;
using Microsoft.EntityFrameworkCore;
using RecorderService;
using RecorderService.Data;
using RecorderService.Recording;
using RecorderService.Services;
using RecorderService.WebSocket;

var builder = WebApplication.CreateBuilder(args);
var isDevMode = builder.Environment.IsDevelopment();
// The same port is reported to the Dashboard with each status.
var port = Ports.Recorder + (isDevMode ? Ports.DevOffset : 0);

// Console output is timestamped and kept for /api/logs; CatalogLogger also sends it to the Dashboard.
var logBuffer = new LogBuffer();
Console.SetOut(new LogWriter(Console.Out, logBuffer));
var dashboardClient = new DashboardLogClient("recorder", isDevMode);
var log = new CatalogLogger("recorder", dashboardClient);
DashboardNotifier.Initialize(isDevMode);

// Without a "Recorder" section, the defaults of RecorderSettings are used.
var settings = builder.Configuration.GetSection("Recorder").Get<RecorderSettings>() ?? new RecorderSettings();
// The catalog password is replaced only when one is configured.
if (settings.DatabasePassword != null)
    DatabaseInitializer.CatalogPassword = settings.DatabasePassword;
var connectionString = DatabaseInitializer.BuildConnectionString(settings.DatabaseName, settings.DatabasePort);

// --urls (or ASPNETCORE_URLS) takes precedence over the recorder's own port.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls($"http://localhost:{port}");

builder.Services.AddSingleton(settings);
builder.Services.AddSingleton(log);
// The context is scoped. The singletons ChunkProcessor and StartRecorderAsync therefore open their
// own scopes to use it.
builder.Services.AddDbContext<RecorderDbContext>(o => o.UseNpgsql(connectionString));
builder.Services.AddScoped<DeviceService>();
builder.Services.AddScoped<ProfileService>();
builder.Services.AddScoped<SessionService>();
builder.Services.AddScoped<ChunkService>();
builder.Services.AddSingleton<FfmpegHelper>();
// One instance holds the single chunk worker and the ProcessWhileRecording flag across all
// requests.
builder.Services.AddSingleton<ChunkProcessor>();
builder.Services.AddSingleton<SessionPostProcessor>();
builder.Services.AddSingleton<RecorderWebSocketManager>();
builder.Services.AddSingleton<RecordingManager>();
builder.Services.AddSingleton<LiveVideoStreamManager>();
// Entities refer back to each other, for example Chunk.Session and Session.Chunks. IgnoreCycles
// writes a repeated reference as null instead of looping.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);

var app = builder.Build();
app.UseWebSockets();
app.MapLogEndpoints(logBuffer);

var recordingManager = app.Services.GetRequiredService<RecordingManager>();
var liveStreams = app.Services.GetRequiredService<LiveVideoStreamManager>();
// This runs before any call to StartRecorderAsync, so the manager has the stream manager before it
// initializes.
recordingManager.SetLiveVideoStreamManager(liveStreams);

// Database: connect, else set up automatically, else wait for POST /api/setup with the postgres password.
var databaseInitializer = new DatabaseInitializer();
// Stays Ready unless a setup branch below, or /api/setup, changes it.
var setupStatus = new SetupStatus { State = SetupState.Ready, DatabaseName = settings.DatabaseName };

// Migrations run first because initialization and pending post-processing read the tables. The
// chunk worker starts afterwards and picks up chunks left unprocessed before a restart.
async Task StartRecorderAsync()
{
    // RecorderDbContext is scoped, so it is resolved from a scope that exists only for the
    // migration.
    using (var scope = app.Services.CreateScope())
        await scope.ServiceProvider.GetRequiredService<RecorderDbContext>().Database.MigrateAsync();
    await recordingManager.Initialize();
    await app.Services.GetRequiredService<SessionPostProcessor>().ProcessPendingSessionsAsync();
    app.Services.GetRequiredService<ChunkProcessor>().Start();
    DashboardNotifier.NotifyStatus("recorder", port, "online");
}

if (await databaseInitializer.TryConnectAsync(connectionString))
{
    await StartRecorderAsync();
}
else
{
    // Reached only when the first connection attempt fails.
    var autoSetup = await databaseInitializer.TryAutoSetupAsync(settings.DatabaseName, settings.DatabasePort);
    if (autoSetup.Success)
    {
        log.Info(autoSetup.Message ?? "Database set up");
        await StartRecorderAsync();
    }
    else
    {
        // The app still serves requests, but no recording service is initialized until /api/setup
        // succeeds.
        setupStatus.State = SetupState.SetupRequired;
        setupStatus.Error = autoSetup.Error;
        log.Warn($"Database setup required: {autoSetup.Error}");
    }
}

app.MapGet("/api/setup/status", () => setupStatus);
// The state changes from SetupInProgress only after setup, and on success StartRecorderAsync, have
// finished. The setup result is returned to the caller as it is.
app.MapPost("/api/setup", async (SetupRequest request) =>
{
    setupStatus.State = SetupState.SetupInProgress;
    var result = await databaseInitializer.SetupWithPasswordAsync(settings.DatabaseName, request.PostgresPassword!, settings.DatabasePort);
    if (result.Success)
        await StartRecorderAsync();
    setupStatus.State = result.Success ? SetupState.Ready : SetupState.SetupFailed;
    setupStatus.Error = result.Error;
    return result;
});

// Recording
app.MapGet("/api/status", (RecordingManager rm) => rm.GetStatusAsync());
// A missing body starts a recording with a default request.
app.MapPost("/api/recording/start", (RecordingManager rm, RecordingStartRequest? request) => OkOrConflict(() => rm.StartRecording(request ?? new RecordingStartRequest())));
// The description comes from the query string.
app.MapPost("/api/recording/stop", (RecordingManager rm, string? description) => OkOrConflict(() => rm.StopRecording(description)));
// Pause and resume answer with the status read after the change.
app.MapPost("/api/recording/pause", (RecordingManager rm) => OkOrConflict(async () => { await rm.PauseRecording(); return await rm.GetStatusAsync(); }));
app.MapPost("/api/recording/resume", (RecordingManager rm) => OkOrConflict(async () => { await rm.ResumeRecording(); return await rm.GetStatusAsync(); }));

// Devices
app.MapGet("/api/devices", (DeviceService s) => s.ListAsync());
// A null result from the service becomes 404.
app.MapGet("/api/devices/{id:int}", async (DeviceService s, int id) => OkOrNotFound(await s.GetAsync(id)));
app.MapPost("/api/devices", (DeviceService s, DeviceCreateRequest request) => s.CreateOrUpdateAsync(request));
app.MapPut("/api/devices/{id:int}", async (DeviceService s, int id, DeviceUpdateRequest request) => OkOrNotFound(await s.UpdateAsync(id, request)));
app.MapDelete("/api/devices/{id:int}", async (DeviceService s, int id) => NoContentOrNotFound(await s.DeleteAsync(id)));
// Takes the device list in the body and passes it to the service for syncing.
app.MapPost("/api/devices/sync", (DeviceService s, List<DiscoveredDevice> discovered) => s.SyncFromDiscoveryAsync(discovered));

// Profiles
app.MapGet("/api/profiles", (ProfileService s) => s.ListAsync());
app.MapGet("/api/profiles/default", async (ProfileService s) => OkOrNotFound(await s.GetDefaultAsync()));
app.MapGet("/api/profiles/{id:int}", async (ProfileService s, int id) => OkOrNotFound(await s.GetAsync(id)));
app.MapPost("/api/profiles", (ProfileService s, ProfileCreateRequest request) => s.CreateAsync(request));
app.MapPut("/api/profiles/{id:int}", async (ProfileService s, int id, ProfileUpdateRequest request) => OkOrNotFound(await s.UpdateAsync(id, request)));
app.MapDelete("/api/profiles/{id:int}", async (ProfileService s, int id) => NoContentOrNotFound(await s.DeleteAsync(id)));
// The config body is optional here but required on the PUT below.
app.MapPost("/api/profiles/{id:int}/devices/{deviceId:int}", async (ProfileService s, int id, int deviceId, object? config) => NoContentOrNotFound(await s.AddDeviceAsync(id, deviceId, config)));
app.MapPut("/api/profiles/{id:int}/devices/{deviceId:int}", async (ProfileService s, int id, int deviceId, object config) => NoContentOrNotFound(await s.UpdateDeviceConfigAsync(id, deviceId, config)));
app.MapDelete("/api/profiles/{id:int}/devices/{deviceId:int}", async (ProfileService s, int id, int deviceId) => NoContentOrNotFound(await s.RemoveDeviceAsync(id, deviceId)));

// Sessions
app.MapGet("/api/sessions", (SessionService s, string? status, DateTime? dateFrom, int? offset, int? limit) => s.ListAsync(new SessionListRequest(status, dateFrom, offset, limit)));
app.MapGet("/api/sessions/{id:int}", async (SessionService s, int id) => OkOrNotFound(await s.GetDetailsAsync(id)));
app.MapPut("/api/sessions/{id:int}/description", async (SessionService s, int id, string? description) => OkOrNotFound(await s.UpdateDescriptionAsync(id, description)));
app.MapPut("/api/sessions/{id:int}/settings", async (SessionService s, int id, bool? autoMergeOverlay, bool? autoMergeAudio) => OkOrNotFound(await s.UpdateSettingsAsync(id, autoMergeOverlay, autoMergeAudio)));
// serverId is taken from the query string.
app.MapPut("/api/sessions/{id:int}/server-id", async (SessionService s, int id, int serverId) => OkOrNotFound(await s.SetServerIdAsync(id, serverId)));
app.MapDelete("/api/sessions/{id:int}", async (SessionService s, int id) => NoContentOrNotFound(await s.DeleteAsync(id)));
app.MapGet("/api/sessions/{id:int}/sources", (SessionService s, int id) => s.GetSourceRecordingsDtoAsync(id));
app.MapGet("/api/sessions/{id:int}/chunks", (ChunkService s, int id) => s.ListBySessionAsync(id));

// Chunks
app.MapGet("/api/chunks/unuploaded", (ChunkService s) => s.GetUnuploadedAsync());
app.MapGet("/api/chunks/pending", (ChunkService s) => s.GetPendingProcessingAsync());
app.MapGet("/api/chunks/{id:int}", async (ChunkService s, int id) => OkOrNotFound(await s.GetAsync(id)));
app.MapDelete("/api/chunks/{id:int}", async (ChunkService s, int id) => NoContentOrNotFound(await s.DeleteAsync(id)));
app.MapPut("/api/chunks/{id:int}/server-id", async (ChunkService s, int id, int serverId) => OkOrNotFound(await s.SetServerIdAsync(id, serverId)));
app.MapGet("/api/source-recordings/{id:int}/chunks", (ChunkService s, int id) => s.GetBySourceRecordingAsync(id));

// WebSockets: recorder events, and the live view of one active source
app.Map("/ws", async (HttpContext ctx, RecorderWebSocketManager ws) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
        return Results.BadRequest();
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    await ws.HandleClientAsync(socket, ctx.RequestAborted);
    return Results.Empty;
});
// Uses the liveStreams singleton captured above instead of an injected parameter. The route id
// selects the source recording to stream.
app.Map("/ws/live/{sourceRecordingId:int}", async (HttpContext ctx, int sourceRecordingId) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
        return Results.BadRequest();
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    await liveStreams.StreamToWebSocketAsync(socket, sourceRecordingId, ctx.RequestAborted);
    return Results.Empty;
});

// The offline notice is sent synchronously and the log client is waited on, so both finish before
// shutdown continues.
app.Lifetime.ApplicationStopping.Register(() =>
{
    liveStreams.CancelAllStreams();
    DashboardNotifier.NotifyStatus("recorder", port, "offline", synchronous: true);
    dashboardClient.DisposeAsync().AsTask().Wait();
});

app.Run();

// Only null becomes 404, so an empty object or list still answers 200.
static IResult OkOrNotFound(object? value) => value is null ? Results.NotFound() : Results.Ok(value);

static IResult NoContentOrNotFound(bool found) => found ? Results.NoContent() : Results.NotFound();

// Only InvalidOperationException becomes 409, with its message in "error". Any other exception
// propagates.
static async Task<IResult> OkOrConflict<T>(Func<Task<T>> action)
{
    try
    {
        return Results.Ok(await action());
    }
    catch (InvalidOperationException ex)
    {
        return Results.Conflict(new { error = ex.Message });
    }
}

public partial class Program;
