/*
 * Streams log messages to the local Dashboard over a WebSocket, reconnecting with backoff when the
 * connection fails. Send only queues a message in a bounded channel of 1000 entries that discards
 * the oldest entry when full, so callers never wait on the network and messages queued while
 * disconnected are kept up to that limit. A single background loop, started by the constructor,
 * connects, registers as a logger, then drains up to 50 queued messages into each JSON frame.
 * DisposeAsync completes the channel and cancels that loop, waiting up to three seconds for it to
 * end.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace Catalog.Dashboard;

/// <summary>
/// Persistent WebSocket client that streams log messages to the Dashboard.
/// Backend services use this to send their logs to the Dashboard in real-time.
/// Dashboard ports: 61001 (production), 61501 (dev).
/// </summary>
public class DashboardLogClient : IAsyncDisposable {
  private readonly string _serviceId;
  private readonly int _dashboardPort;
  private readonly Channel<LogMessage> _outbound;
  private readonly Task _sendLoop;
  private readonly CancellationTokenSource _cts = new();

  private static readonly JsonSerializerOptions JsonOptions = new() {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
  };

  public DashboardLogClient(string serviceId, bool isDevMode) {
    _serviceId = serviceId;
    // In dev mode the port is 61001 + 500 = 61501.
    _dashboardPort = isDevMode ? Ports.Dashboard + Ports.DevOffset : Ports.Dashboard;

    _outbound = Channel.CreateBounded<LogMessage>(new BoundedChannelOptions(1000) {
      FullMode = BoundedChannelFullMode.DropOldest,
      SingleWriter = false,
      SingleReader = true
    });

    _sendLoop = Task.Run(() => SendLoopAsync(_cts.Token));
  }

  /// <summary>Queue a log message to be sent to the Dashboard</summary>
  public void Send(string level, string message, string source = "backend") {
    // Once DisposeAsync has completed the writer, TryWrite returns false and the message is
    // dropped without any error.
    _outbound.Writer.TryWrite(new LogMessage {
      Level = level,
      Message = message,
      Source = source,
      Timestamp = DateTimeOffset.UtcNow.ToString("o")
    });
  }

  public async ValueTask DisposeAsync() {
    _outbound.Writer.TryComplete();
    _cts.Cancel();
    try {
      // If the loop does not finish within three seconds, the TimeoutException is swallowed and
      // disposal goes on.
      await _sendLoop.WaitAsync(TimeSpan.FromSeconds(3));
    } catch { }
    _cts.Dispose();
  }

  private async Task SendLoopAsync(CancellationToken ct) {
    var backoff = TimeSpan.FromSeconds(1);
    var maxBackoff = TimeSpan.FromSeconds(30);

    while (!ct.IsCancellationRequested) {
      ClientWebSocket? ws = null;
      try {
        ws = new ClientWebSocket();
        var uri = new Uri($"ws://localhost:{_dashboardPort}/ws");

        await ws.ConnectAsync(uri, ct);

        var registerMsg = JsonSerializer.Serialize(
          new { type = "register", role = "logger", serviceId = _serviceId }, JsonOptions);
        await ws.SendAsync(
          System.Text.Encoding.UTF8.GetBytes(registerMsg),
          WebSocketMessageType.Text, true, ct);

        // Reset only after registration succeeds, so the next failure starts waiting again from
        // one second.
        backoff = TimeSpan.FromSeconds(1);

        // Batch and send loop
        var batch = new List<LogMessage>(50);

        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested) {
          batch.Clear();

          // Wait for at least one message
          if (await _outbound.Reader.WaitToReadAsync(ct)) {
            // Drain available messages up to batch size
            while (batch.Count < 50 && _outbound.Reader.TryRead(out var msg)) {
              batch.Add(msg);
            }
          }

          if (batch.Count > 0) {
            string json;
            // One queued message is sent as a plain "log" frame; two or more go out together as a
            // "log-batch" frame.
            if (batch.Count == 1) {
              json = JsonSerializer.Serialize(new {
                type = "log",
                level = batch[0].Level,
                message = batch[0].Message,
                source = batch[0].Source,
                timestamp = batch[0].Timestamp
              }, JsonOptions);
            } else {
              // The camelCase policy turns the Level, Message, Source and Timestamp properties
              // into lower-case JSON names.
              json = JsonSerializer.Serialize(new {
                type = "log-batch",
                messages = batch.Select(m => new { m.Level, m.Message, m.Source, m.Timestamp })
              }, JsonOptions);
            }

            await ws.SendAsync(
              System.Text.Encoding.UTF8.GetBytes(json),
              WebSocketMessageType.Text, true, ct);
          }
        }
      } catch (OperationCanceledException) {
        // Cancellation from connecting, waiting or sending ends the loop at once, with no
        // reconnect delay.
        break;
      } catch {
        // Connection failed, will retry
      } finally {
        if (ws != null) {
          try {
            if (ws.State == WebSocketState.Open) {
              // CancellationToken.None is used because ct may already be cancelled here, and a
              // cancelled token would abort the close.
              await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
            }
          } catch { }
          ws.Dispose();
        }
      }

      if (!ct.IsCancellationRequested) {
        try {
          await Task.Delay(backoff, ct);
        } catch (OperationCanceledException) {
          break;
        }
        // Waits double after each failed attempt: 1, 2, 4, 8, 16, then capped at 30 seconds.
        backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, maxBackoff.Ticks));
      }

      ws = null;
    }
  }

  /// <summary>Queued log message awaiting delivery</summary>
  private class LogMessage {
    public string Level { get; set; } = "info";
    public string Message { get; set; } = "";
    public string Source { get; set; } = "backend";
    public string Timestamp { get; set; } = "";
  }
}
