namespace RecorderService.Sources;

/// <summary>
/// Records an audio device as AAC: dshow on Windows, PulseAudio elsewhere, where an output device
/// is recorded through its ".monitor" source.
/// </summary>
public class AudioSource : IRecordSource
{
    private readonly string _deviceId;
    private readonly bool _isOutput;
    private readonly float _volume;

    public AudioSource(string deviceId, string name, bool isOutput, float volume)
    {
        _deviceId = deviceId;
        Name = name;
        _isOutput = isOutput;
        _volume = volume;
    }

    public string Name { get; }
    public string SourceType => "audio";

    public string GetInputArgs(string codec)
    {
        if (OperatingSystem.IsWindows())
        {
            return $"-f dshow -i audio=\"{_deviceId}\"";
        }
        var device = _isOutput ? _deviceId + ".monitor" : _deviceId;
        return $"-f pulse -i \"{device}\"";
    }

    public string GetOutputArgs(string basePath, SourceEncodingConfig encodingConfig, int startSequence) =>
        SegmentOutput.AudioArgs(basePath, encodingConfig, startSequence, _volume);
}
