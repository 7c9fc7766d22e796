/*
 * One capture source within a session, with its type, name, base path, offset, status and JSON
 * config, and the chunks recorded from it.
 */
using System.ComponentModel.DataAnnotations;

namespace RecorderService.Data.Entities;

/// <summary>
/// One capture source within a session.
/// </summary>
public class SourceRecording
{
    public int Id { get; set; }
    public int SessionId { get; set; }
    /// <summary>
    /// Null when no device is linked, or after the device was deleted.
    /// </summary>
    public int? DeviceId { get; set; }

    [MaxLength(20)]
    public string SourceType { get; set; } = string.Empty;

    [MaxLength(255)]
    public string? SourceName { get; set; }

    [MaxLength(500)]
    public string? BasePath { get; set; }

    public double OffsetSeconds { get; set; }

    [MaxLength(20)]
    public string Status { get; set; } = string.Empty;

    public string? Config { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsOverlay { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public Session Session { get; set; } = null!;
    public Device? Device { get; set; }
    /// <summary>
    /// Within one recording, each Sequence value appears at most once.
    /// </summary>
    public List<Chunk> Chunks { get; set; } = new List<Chunk>();
}
