namespace RecorderService.Recording;

/// <summary>
/// Drops FFmpeg's blank and progress lines and tags the rest with a prefix for the log.
/// </summary>
public class FfmpegOutputFilter
{
    private readonly string _prefix;

    public FfmpegOutputFilter(string prefix)
    {
        _prefix = prefix;
    }

    public string? Filter(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;

        var trimmed = line.TrimStart();
        if (trimmed.StartsWith("frame=") || trimmed.StartsWith("size="))
            return null;

        return $"[{_prefix}] {line}";
    }
}
