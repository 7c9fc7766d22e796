using System.Diagnostics;
using RecorderService.Sources;

namespace RecorderService.Recording;

/// <summary>
/// A profile device to record, with its settings from the profile's device config.
/// </summary>
public class SourceInfo
{
    public int DeviceId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string DeviceIdentifier { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DeviceConfig? DeviceConfig { get; set; }

    public int? Width => DeviceConfig?.Width;
    public int? Height => DeviceConfig?.Height;
    public int? Fps => DeviceConfig?.Fps;
    public bool? IsOutput => DeviceConfig?.IsOutput;
    public float? Volume => DeviceConfig?.Volume;
    public string? Host => DeviceConfig?.Host;
    public int? Port => DeviceConfig?.Port;
    public string? Username => DeviceConfig?.Username;
    public string? Password => DeviceConfig?.Password;
    public bool IsPrimary => DeviceConfig?.IsPrimary ?? false;
    public bool IsOverlay => DeviceConfig?.IsOverlay ?? false;
}

/// <summary>
/// The session being recorded or paused.
/// </summary>
public class ActiveSession
{
    public int SessionId { get; set; }
    public string? Description { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? LastPausedAt { get; set; }
    public int TotalPausedSeconds { get; set; }

    /// <summary>
    /// Seconds recorded so far, without paused time. While paused the count stands at the pause.
    /// </summary>
    public int TotalSeconds =>
        (int)((LastPausedAt ?? DateTime.UtcNow) - StartedAt).TotalSeconds - TotalPausedSeconds;
}

/// <summary>
/// One source of the current session and the FFmpeg process recording it.
/// </summary>
public class ActiveSourceRecording
{
    public int SourceRecordingId { get; set; }
    public int SessionId { get; set; }
    public IRecordSource Source { get; set; } = null!;
    public Process Process { get; set; } = null!;
    public SourceEncodingConfig EncodingConfig { get; set; } = null!;
    public string BasePath { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    /// <summary>Seconds after the session's earliest source started.</summary>
    public double Offset { get; set; }
    /// <summary>The chunk FFmpeg is writing now.</summary>
    public string? PendingChunkPath { get; set; }
    public int PendingChunkSequence { get; set; }
}

public class FailedSourceInfo
{
    public int SourceRecordingId { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public DateTime FailedAt { get; set; }
}

public class RecordingStatus
{
    public bool IsRecording { get; set; }
    public bool IsPaused { get; set; }
    public int? SessionId { get; set; }
    public string? Description { get; set; }
    public int TotalSeconds { get; set; }
    public DateTime? StartedAt { get; set; }
    public int ActiveSources { get; set; }
    public int PendingChunks { get; set; }
    public List<FailedSourceInfo> FailedSources { get; set; } = new();
}

public record RecordingStartRequest(int? ProfileId = null, string? Description = null);

public class RecordingStartResult
{
    public int SessionId { get; set; }
    public DateTime StartedAt { get; set; }
}

public class RecordingStopResult
{
    public int TotalSeconds { get; set; }
    public int ChunkCount { get; set; }
}
