/*
 * Describes the current setup state. Platform is computed from the running OS and reports "linux"
 * for every system that is not Windows.
 */
namespace Catalog.DatabaseSetup;

public enum SetupState
{
    Ready,
    SetupRequired,
    SetupInProgress,
    SetupFailed
}

public class SetupStatus
{
    public SetupState State { get; set; }
    public string? Error { get; set; }
    public string Platform => OperatingSystem.IsWindows() ? "windows" : "linux";
    public string? SetupScriptPath { get; set; }
    public string? DatabaseName { get; set; }
}
