/*
 * A named set of recording options, with a unique name. Session has the same option fields, and
 * ChunkProcessor reads them from the session.
 */
using System.ComponentModel.DataAnnotations;

namespace RecorderService.Data.Entities;

public class Profile
{
    public int Id { get; set; }

    [MaxLength(255)]
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }
    public bool IsDefault { get; set; }
    public bool ProcessWhileRecording { get; set; }
    public bool CreateOneFpsVersion { get; set; }
    public bool Create32xSpeedup { get; set; }
    public bool CreateWaveform { get; set; }
    public bool StoreOriginal { get; set; }
    public bool CompressRecording { get; set; }
    public int ChunkDurationSeconds { get; set; }
    public bool AutoMergeOverlay { get; set; }
    public bool AutoMergeAudio { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public List<ProfileDevice> ProfileDevices { get; set; } = new List<ProfileDevice>();
    /// <summary>
    /// Deleting a profile keeps these sessions and sets their ProfileId to null.
    /// </summary>
    public List<Session> Sessions { get; set; } = new List<Session>();
}
