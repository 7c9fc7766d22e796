using System.Text.Json;

namespace RecorderService.Sources;

/// <summary>
/// A device's settings within a profile, parsed from the profile device's JSON config.
/// </summary>
public class DeviceConfig
{
    private static readonly JsonSerializerOptions ParseOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Maximum video bitrate in bits/s.</summary>
    public int? Bitrate { get; set; }
    public string? Codec { get; set; }
    public int? Crf { get; set; }
    public string? Preset { get; set; }

    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? Fps { get; set; }
    public bool? IsOutput { get; set; }
    public float? Volume { get; set; }
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool? IsPrimary { get; set; }
    public bool? IsOverlay { get; set; }

    /// <summary>
    /// Returns null for a null or invalid config.
    /// </summary>
    public static DeviceConfig? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<DeviceConfig>(json, ParseOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
