/*
 * A capture device known to the recorder, linked to profiles through ProfileDevice rows. Each Type
 * and DeviceId pair is unique.
 */
using System.ComponentModel.DataAnnotations;

namespace RecorderService.Data.Entities;

public class Device
{
    public int Id { get; set; }

    [MaxLength(20)]
    public string Type { get; set; } = string.Empty;

    [MaxLength(255)]
    public string DeviceId { get; set; } = string.Empty;

    [MaxLength(255)]
    public string Name { get; set; } = string.Empty;

    public bool IsEnabled { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public List<ProfileDevice> ProfileDevices { get; set; } = new List<ProfileDevice>();
    /// <summary>
    /// Deleting a device sets DeviceId to null on these recordings.
    /// </summary>
    public List<SourceRecording> SourceRecordings { get; set; } = new List<SourceRecording>();
}
