namespace RecorderService.Sources;

/// <summary>
/// Records an IP camera over RTSP from rtsp://[user:pass@]host:port/&lt;device identifier path&gt;.
/// </summary>
public class IpCameraSource : IRecordSource
{
    private readonly string _deviceId;
    private readonly string _host;
    private readonly int _port;
    private readonly string? _username;
    private readonly string? _password;
    private readonly string _transport;
    private readonly bool _includeAudio;

    public IpCameraSource(string deviceId, string name, string host, int port, string? username, string? password, string transport, bool includeAudio)
    {
        _deviceId = deviceId;
        Name = name;
        _host = host;
        _port = port;
        _username = username;
        _password = password;
        _transport = transport;
        _includeAudio = includeAudio;
    }

    public string Name { get; }
    public string SourceType => "ipcamera";

    public string GetInputArgs(string codec)
    {
        // A username and password are escaped so that ':', '@' or '/' in them cannot break the
        // URL; a missing password still gives "user:@".
        var credentials = string.IsNullOrEmpty(_username)
            ? ""
            : $"{Uri.EscapeDataString(_username)}:{Uri.EscapeDataString(_password ?? "")}@";
        var url = $"rtsp://{credentials}{_host}:{_port}/{_deviceId.TrimStart('/')}";
        // The transport string is passed to FFmpeg unchanged, for example tcp or udp.
        return $"-rtsp_transport {_transport} -i \"{url}\"";
    }

    /// <summary>
    /// With audio, the camera's sound is encoded to AAC into the same chunks as the video.
    /// </summary>
    public string GetOutputArgs(string basePath, SourceEncodingConfig encodingConfig, int startSequence) =>
        SegmentOutput.VideoArgs(basePath, encodingConfig, startSequence, _includeAudio ? "-c:a aac -b:a 128k" : "-an");
}
