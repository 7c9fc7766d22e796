using System.Globalization;

namespace RecorderService.Sources;

/// <summary>
/// A capture source recorded by its own FFmpeg process: it supplies the input arguments and the
/// output arguments that write numbered MPEG-TS chunks.
/// </summary>
public interface IRecordSource
{
    string Name { get; }
    string SourceType { get; }
    string GetInputArgs(string codec);
    string GetOutputArgs(string basePath, SourceEncodingConfig encodingConfig, int startSequence);
}

/// <summary>
/// Output arguments shared by the sources: FFmpeg's segment muxer writes
/// "&lt;base name&gt;_0000.ts", "_0001.ts", ... every ChunkDuration seconds.
/// </summary>
internal static class SegmentOutput
{
    /// <summary>
    /// Video output; audioArgs defaults to no audio.
    /// </summary>
    public static string VideoArgs(string basePath, SourceEncodingConfig config, int startSequence, string audioArgs = "-an")
    {
        // Segments only split on key frames, so one is forced at each chunk boundary.
        return $"-c:v {config.Codec} -preset {config.Preset} -crf {config.Crf} " +
               $"-maxrate {config.MaxRateKbps}k -bufsize {config.MaxRateKbps * 2}k -pix_fmt yuv420p " +
               $"-force_key_frames \"expr:gte(t,n_forced*{config.ChunkDuration})\" {audioArgs} " +
               SegmentArgs(basePath, config, startSequence);
    }

    public static string AudioArgs(string basePath, SourceEncodingConfig config, int startSequence, float volume)
    {
        return $"-vn -af volume={volume.ToString(CultureInfo.InvariantCulture)} -c:a aac -b:a 128k " +
               SegmentArgs(basePath, config, startSequence);
    }

    private static string SegmentArgs(string basePath, SourceEncodingConfig config, int startSequence)
    {
        var pattern = Path.Combine(Path.GetDirectoryName(basePath) ?? "",
            Path.GetFileNameWithoutExtension(basePath) + "_%04d.ts");
        return $"-f segment -segment_time {config.ChunkDuration} -segment_format mpegts " +
               $"-segment_start_number {startSequence} -reset_timestamps 1 \"{pattern}\"";
    }
}
