namespace RecorderService;

/// <summary>
/// The recorder's settings, bound from the "Recorder" section of appsettings.json.
/// </summary>
public class RecorderSettings
{
    public string RecordingsPath { get; set; } = "recordings";
    public string FfmpegPath { get; set; } = "ffmpeg";
    public string DatabaseName { get; set; } = "catalog_recorder";
    public int? DatabasePort { get; set; }
    public string? DatabasePassword { get; set; }

    public string GetSessionDirectory(int sessionId) =>
        Path.Combine(Path.GetFullPath(RecordingsPath), $"session_{sessionId}");
}
