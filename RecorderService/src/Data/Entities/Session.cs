/*
 * One recording session with its status, pause time, and the processing options that
 * ChunkProcessor reads when it processes this session's chunks.
 */
using System.ComponentModel.DataAnnotations;

namespace RecorderService.Data.Entities;

public class Session
{
    public int Id { get; set; }
    /// <summary>
    /// Null when no profile is linked, or after the linked profile was deleted.
    /// </summary>
    public int? ProfileId { get; set; }
    public string? Description { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public DateTime? PausedAt { get; set; }
    public int TotalPausedSeconds { get; set; }

    /// <summary>
    /// Indexed; ChunkProcessor treats "recording" and "paused" as running and holds back their
    /// chunks unless processing while recording is on.
    /// </summary>
    [MaxLength(20)]
    public string Status { get; set; } = string.Empty;

    public bool ProcessWhileRecording { get; set; }
    public bool CreateOneFpsVersion { get; set; }
    public bool Create32xSpeedup { get; set; }
    public bool CreateWaveform { get; set; }
    /// <summary>
    /// ChunkProcessor asks to delete a chunk's original only when this is false and compression
    /// produced a processed file.
    /// </summary>
    public bool StoreOriginal { get; set; }
    public bool CompressRecording { get; set; }
    public int ChunkDurationSeconds { get; set; }
    public bool AutoMergeOverlay { get; set; }
    public bool AutoMergeAudio { get; set; }

    [MaxLength(20)]
    public string PostProcessingStatus { get; set; } = "";

    public string? PostProcessingError { get; set; }
    public DateTime? PostProcessedAt { get; set; }
    public int? ServerId { get; set; }
    public DateTime? UploadedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public Profile? Profile { get; set; }
    public List<SourceRecording> SourceRecordings { get; set; } = new List<SourceRecording>();
    public List<Chunk> Chunks { get; set; } = new List<Chunk>();
}
