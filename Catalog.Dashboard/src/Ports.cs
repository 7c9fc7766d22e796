namespace Catalog.Dashboard;

/// <summary>
/// Port constants for Catalog services.
/// All ports are defined here once to avoid hardcoding throughout the codebase.
///
/// Usage: Import Catalog.Dashboard and reference Ports.Dashboard instead of 61001.
/// </summary>
public static class Ports {
  /// <summary>Dashboard service - HTTP API and WebSocket server</summary>
  public const int Dashboard = 61001;

  /// <summary>Recorder service - HTTP API and WebSocket server</summary>
  public const int Recorder = 61002;

  /// <summary>Development port offset - dev instances use 61501+</summary>
  public const int DevOffset = 500;
}
