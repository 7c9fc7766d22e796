namespace RecorderService.Recording;

/// <summary>
/// Encoding settings for session post-processing (overlay and audio merges, 32x versions).
/// MaxBitrate is in kbit/s.
/// </summary>
public record PostProcessingConfig(string Codec, string Preset, int Crf, int MaxBitrate)
{
    public static PostProcessingConfig Default { get; } = new("libx264", "medium", 28, 2000);
}
