namespace RecorderService.Sources;

/// <summary>
/// Records a camera: dshow on Windows (the device identifier is the device name), v4l2 elsewhere
/// (the device identifier is the device path, for example /dev/video0).
/// </summary>
public class CameraSource : IRecordSource
{
    private readonly string _deviceId;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;

    public CameraSource(string deviceId, string name, int width, int height, int fps)
    {
        _deviceId = deviceId;
        Name = name;
        _width = width;
        _height = height;
        _fps = fps;
    }

    public string Name { get; }
    public string SourceType => "camera";

    public string GetInputArgs(string codec)
    {
        if (OperatingSystem.IsWindows())
        {
            return $"-f dshow -video_size {_width}x{_height} -framerate {_fps} -i video=\"{_deviceId}\"";
        }
        return $"-f v4l2 -video_size {_width}x{_height} -framerate {_fps} -i \"{_deviceId}\"";
    }

    public string GetOutputArgs(string basePath, SourceEncodingConfig encodingConfig, int startSequence) =>
        SegmentOutput.VideoArgs(basePath, encodingConfig, startSequence);
}
