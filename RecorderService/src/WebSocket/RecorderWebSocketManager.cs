using Catalog.Dashboard;
using RecorderService.Recording;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace RecorderService.WebSocket;

/// <summary>
/// Keeps the clients connected to /ws and sends every recorder event to all of them as one JSON
/// text frame, e.g. {"evt":"sessionStarted","sessionId":5}. A client that is closed or fails
/// while sending is dropped, and the failure is never passed on to the caller.
/// </summary>
public class RecorderWebSocketManager
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // One gate per client, because a socket allows only one SendAsync at a time.
    private readonly ConcurrentDictionary<System.Net.WebSockets.WebSocket, SemaphoreSlim> _clients = new();
    private readonly CatalogLogger _log;

    public RecorderWebSocketManager(CatalogLogger log)
    {
        _log = log;
    }

    /// <summary>
    /// Registers the socket and reads (ignoring what the client sends) until it closes.
    /// </summary>
    public async Task HandleClientAsync(System.Net.WebSockets.WebSocket socket, CancellationToken ct)
    {
        var gate = new SemaphoreSlim(1, 1);
        _clients[socket] = gate;
        _log.Debug($"WebSocket client connected ({_clients.Count} connected)");

        var buffer = new byte[4096];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _clients.TryRemove(socket, out _);
                    await gate.WaitAsync(CancellationToken.None);
                    try
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }
                    finally
                    {
                        gate.Release();
                    }
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            _log.Debug($"WebSocket client receive ended: {ex.Message}");
        }
        finally
        {
            _clients.TryRemove(socket, out _);
            _log.Debug($"WebSocket client disconnected ({_clients.Count} connected)");
        }
    }

    public Task SendSessionStarted(int sessionId) => Send(new { evt = "sessionStarted", sessionId });

    public Task SendSessionStopped(int sessionId) => Send(new { evt = "sessionStopped", sessionId });

    public Task SendSessionPaused(int sessionId) => Send(new { evt = "sessionPaused", sessionId });

    public Task SendSessionResumed(int sessionId) => Send(new { evt = "sessionResumed", sessionId });

    public Task SendSessionFailed(int sessionId, string message) =>
        Send(new { evt = "sessionFailed", sessionId, message });

    public Task SendSourceRecordingFailed(int sessionId, int sourceRecordingId, string sourceName) =>
        Send(new { evt = "sourceRecordingFailed", sessionId, sourceRecordingId, sourceName });

    public Task SendChunkReady(int sessionId, int chunkId, int sequence, string sourceType, ChunkFiles files) =>
        Send(new { evt = "chunkReady", sessionId, chunkId, sequence, sourceType, files });

    public Task SendError(int? sessionId, int? chunkId, string message) =>
        Send(new { evt = "error", sessionId, chunkId, message });

    public Task BroadcastStatus(RecordingStatus status) => Send(new { evt = "status", status });

    public Task SendSessionPostProcessingStarted(int sessionId) =>
        Send(new { evt = "sessionPostProcessingStarted", sessionId });

    public Task SendSessionPostProcessingCompleted(int sessionId) =>
        Send(new { evt = "sessionPostProcessingCompleted", sessionId });

    public Task SendSessionPostProcessingFailed(int sessionId, string error) =>
        Send(new { evt = "sessionPostProcessingFailed", sessionId, error });

    /// <summary>
    /// Sends the payload as given; it carries its own "evt" field.
    /// </summary>
    public Task SendSessionEvent(int sessionId, object payload) => Send(payload);

    private async Task Send(object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);

        foreach (var (socket, gate) in _clients)
        {
            await gate.WaitAsync();
            try
            {
                // A client that stops reading would otherwise hold the sender forever.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, timeout.Token);
            }
            catch (Exception ex)
            {
                _log.Debug($"Dropping WebSocket client: {ex.Message}");
                _clients.TryRemove(socket, out _);
            }
            finally
            {
                gate.Release();
            }
        }
    }
}

/// <summary>
/// The files of a chunk as sent in a chunkReady event. Unknown values are null.
/// </summary>
public record ChunkFiles(
    string? OriginalPath,
    string? LowResPath,
    string? HighResPath,
    string? CharacteristicColor,
    long? FileSize,
    long? LowResFileSize,
    long? HighResFileSize,
    string? VideoCodec,
    string? AudioCodec,
    int? Width,
    int? Height);
