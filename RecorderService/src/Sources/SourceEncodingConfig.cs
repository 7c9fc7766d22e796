namespace RecorderService.Sources;

/// <summary>
/// How a source's video is encoded and chunked. MaxRateKbps is in kbit/s, ChunkDuration in seconds.
/// </summary>
public record SourceEncodingConfig(string Codec, int Crf, string Preset, int MaxRateKbps, int ChunkDuration);
