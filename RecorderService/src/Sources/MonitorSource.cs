namespace RecorderService.Sources;

/// <summary>
/// Records a screen area: gdigrab on Windows, x11grab elsewhere, where the device identifier is
/// the X display (for example ":99").
/// </summary>
public class MonitorSource : IRecordSource
{
    private readonly string _deviceId;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly int _offsetX;
    private readonly int _offsetY;
    private readonly bool _drawMouse;

    public MonitorSource(string deviceId, string name, int width, int height, int fps, int offsetX, int offsetY, bool drawMouse)
    {
        _deviceId = deviceId;
        Name = name;
        _width = width;
        _height = height;
        _fps = fps;
        _offsetX = offsetX;
        _offsetY = offsetY;
        _drawMouse = drawMouse;
    }

    public string Name { get; }
    public string SourceType => "monitor";

    public string GetInputArgs(string codec)
    {
        // FFmpeg expects draw_mouse as 0 or 1.
        var mouse = _drawMouse ? 1 : 0;
        if (OperatingSystem.IsWindows())
        {
            // gdigrab captures the area of the desktop given by the offsets and size; the device
            // identifier is not used on Windows.
            return $"-f gdigrab -draw_mouse {mouse} -framerate {_fps} -offset_x {_offsetX} -offset_y {_offsetY} " +
                   $"-video_size {_width}x{_height} -i desktop";
        }
        // x11grab takes the offset in the input name, so display ":99" with offsets 100 and 50
        // gives "-i :99+100,50".
        return $"-f x11grab -draw_mouse {mouse} -framerate {_fps} -video_size {_width}x{_height} " +
               $"-i {_deviceId}+{_offsetX},{_offsetY}";
    }

    public string GetOutputArgs(string basePath, SourceEncodingConfig encodingConfig, int startSequence) =>
        SegmentOutput.VideoArgs(basePath, encodingConfig, startSequence);
}
