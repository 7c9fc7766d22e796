namespace Catalog.Dashboard;

/// <summary>
/// Structured logger for backend services.
/// Wraps Console.WriteLine with timestamp and level.
/// Messages flow to both console and the Dashboard via WebSocket.
/// </summary>
public class CatalogLogger {
  private readonly string _serviceId;
  private readonly DashboardLogClient? _wsClient;

  public CatalogLogger(string serviceId, DashboardLogClient? wsClient = null) {
    _serviceId = serviceId;
    _wsClient = wsClient;
  }

  public void Debug(string message) => Log("debug", message);
  public void Info(string message) => Log("info", message);
  public void Warn(string message) => Log("warn", message);
  public void Error(string message) => Log("error", message);
  public void Error(string message, Exception ex) => Log("error", $"{message}: {ex.Message}");

  /// <summary>
  /// Console output uses local time to the millisecond. The Dashboard copy gets its own UTC
  /// timestamp when it is queued, so the two can differ slightly.
  /// </summary>
  private void Log(string level, string message) {
    var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
    Console.WriteLine($"[{timestamp}] [{level.ToUpperInvariant()}] {message}");
    // Send only queues the message and never waits, so logging stays cheap when no Dashboard
    // client is given or the Dashboard is down.
    _wsClient?.Send(level, message, "backend");
  }
}
