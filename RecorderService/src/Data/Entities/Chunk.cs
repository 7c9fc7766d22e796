/*
 * Holds one chunk file of a source recording, the paths of the files made from it, and flags for
 * how far its processing got. ChunkProcessor probes the original and returns the duration, size
 * and derived paths in a ChunkProcessingUpdate. It also returns a failure with its reason there.
 */
using System.ComponentModel.DataAnnotations;

namespace RecorderService.Data.Entities;

/// <summary>
/// One numbered file of a source recording, with the paths of the files derived from it.
/// </summary>
public class Chunk
{
    public int Id { get; set; }
    public int SessionId { get; set; }
    public int SourceRecordingId { get; set; }
    /// <summary>
    /// Unique within its SourceRecordingId, through the composite index in RecorderDbContext.
    /// </summary>
    public int Sequence { get; set; }

    [MaxLength(500)]
    public string? OriginalPath { get; set; }

    [MaxLength(500)]
    public string? ProcessedPath { get; set; }

    /// <summary>
    /// ChunkProcessor names the derived files from the original's base name, for example
    /// "x_1fps.ts", "x_32x.ts" and "x_thumb.jpg" for "x.ts".
    /// </summary>
    [MaxLength(500)]
    public string? OneFpsPath { get; set; }

    [MaxLength(500)]
    public string? ThumbnailPath { get; set; }

    [MaxLength(500)]
    public string? SpeedupPath { get; set; }

    [MaxLength(500)]
    public string? WaveformPath { get; set; }

    [MaxLength(500)]
    public string? AudioSpeedupPath { get; set; }

    [MaxLength(500)]
    public string? MergedPath { get; set; }

    [MaxLength(500)]
    public string? MergedSpeedupPath { get; set; }

    [MaxLength(500)]
    public string? WithAudioPath { get; set; }

    [MaxLength(500)]
    public string? WithAudioSpeedupPath { get; set; }

    public double? DurationSeconds { get; set; }
    public long? FileSizeBytes { get; set; }
    public bool IsOriginalAvailable { get; set; }
    public bool IsProcessed { get; set; }
    public bool IsOneFpsAvailable { get; set; }
    public bool IsThumbnailGenerated { get; set; }
    public bool IsSpeedupAvailable { get; set; }
    /// <summary>
    /// ChunkProcessor sets this, with the exception message as FailReason, when processing a chunk
    /// throws.
    /// </summary>
    public bool IsFailed { get; set; }
    public string? FailReason { get; set; }
    public DateTime RecordedAt { get; set; }
    public DateTime? ProcessedAt { get; set; }
    /// <summary>
    /// Indexed only where it is not null, and set through PUT /api/chunks/{id}/server-id.
    /// </summary>
    public int? ServerId { get; set; }
    public DateTime? UploadedAt { get; set; }

    public Session Session { get; set; } = null!;
    public SourceRecording SourceRecording { get; set; } = null!;
}
