namespace RecorderService.Data.Entities;

/// <summary>
/// Links a device to a profile; Config holds the device's JSON settings for that profile.
/// </summary>
public class ProfileDevice
{
    public int ProfileId { get; set; }
    public int DeviceId { get; set; }
    public string? Config { get; set; }

    public Profile? Profile { get; set; }
    public Device? Device { get; set; }
}
