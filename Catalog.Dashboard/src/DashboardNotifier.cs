using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Catalog.Dashboard;

/// <summary>
/// Sends status updates to the Dashboard service.
/// Used by backend services to report their health and connection status.
/// Dashboard ports: 61001 (production), 61501 (dev).
/// </summary>
public static class DashboardNotifier {
  /// <summary>
  /// Production port until Initialize is called.
  /// </summary>
  private static int _dashboardPort = Ports.Dashboard;

  /// <summary>Initialize the notifier with the correct dev/prod port</summary>
  public static void Initialize(bool isDevMode) {
    // Dev mode gives 61001 + 500 = 61501.
    _dashboardPort = isDevMode ? Ports.Dashboard + Ports.DevOffset : Ports.Dashboard;
  }

  /// <summary>
  /// Notify the Dashboard that a service is online and listening.
  /// Non-blocking - runs in background task.
  /// </summary>
  public static void NotifyStatus(string serviceId, int servicePort, string status, bool synchronous = false) {
    // Runs on the thread pool so callers do not wait on the network. Every error is caught and
    // only written to the console.
    var task = Task.Run(async () => {
      try {
        // Brief delay for online status - dashboard may still be starting up
        if (status == "online") {
          // Only "online" is delayed, by 500 ms.
          await Task.Delay(500);
        }

        using var client = new HttpClient();
        // Each call builds its own client with a 3 second limit on the request.
        client.Timeout = TimeSpan.FromSeconds(3);

        var payload = new { serviceId, status };
        var content = new StringContent(
          JsonSerializer.Serialize(payload),
          Encoding.UTF8,
          "application/json");

        var response = await client.PostAsync(
          $"http://localhost:{_dashboardPort}/api/notify-status",
          content);

        if (response.IsSuccessStatusCode) {
          Console.WriteLine($"[Dashboard] Notified dashboard (port {_dashboardPort}) that {serviceId} is {status}");
        } else {
          Console.WriteLine($"[Dashboard] Failed to notify dashboard: {response.StatusCode}");
        }
      } catch (Exception ex) {
        Console.WriteLine($"[Dashboard] Could not notify dashboard: {ex.Message}");
      }
    });

    // With synchronous set, the caller blocks for up to 5 seconds, which covers the 500 ms delay
    // plus the 3 second timeout. After that it returns while the task may still run.
    if (synchronous) {
      task.Wait(TimeSpan.FromSeconds(5));
    }
  }

  /// <summary>
  /// Send a critical alert to the dashboard
  /// </summary>
  public static void SendCriticalAlert(string serviceId, string message) {
    // Fire and forget. The alert goes to the same notify-status endpoint and is told apart by its
    // type field.
    _ = Task.Run(async () => {
      try {
        using var client = new HttpClient();
        // A longer timeout than status updates: 5 seconds.
        client.Timeout = TimeSpan.FromSeconds(5);

        var payload = new {
          serviceId,
          type = "critical-alert",
          alertType = "recording-failed",
          message
        };
        var content = new StringContent(
          JsonSerializer.Serialize(payload),
          Encoding.UTF8,
          "application/json");

        var response = await client.PostAsync(
          $"http://localhost:{_dashboardPort}/api/notify-status",
          content);

        if (response.IsSuccessStatusCode) {
          Console.WriteLine($"[Dashboard] Critical alert sent: {message}");
        } else {
          Console.WriteLine($"[Dashboard] Failed to send alert: {response.StatusCode}");
        }
      } catch (Exception ex) {
        Console.WriteLine($"[Dashboard] Could not send alert: {ex.Message}");
      }
    });
  }
}
