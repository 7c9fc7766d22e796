using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Catalog.Dashboard;

namespace RecorderService.Recording;

/// <summary>
/// Starts and stops FFmpeg processes and lays out the recording folders.
/// </summary>
public class FfmpegHelper
{
    private static readonly string[] HardwareEncoders =
    {
        "h264_nvenc", "h264_qsv", "h264_amf", "h264_vaapi", "h264_videotoolbox", "h264_mf", "h264_v4l2m2m", "h264_omx"
    };

    private readonly RecorderSettings _settings;
    private readonly CatalogLogger _log;

    public FfmpegHelper(RecorderSettings settings, CatalogLogger log)
    {
        _settings = settings;
        _log = log;
    }

    public string FfmpegPath => _settings.FfmpegPath;

    /// <summary>
    /// Logs the hardware H.264 encoders this FFmpeg build offers. Recording uses the configured codec
    /// either way.
    /// </summary>
    public void DetectHardwareEncoder()
    {
        try
        {
            var result = ProcessHelper.Run(FfmpegPath, "-hide_banner -encoders", 10000);
            var found = HardwareEncoders
                .Where(e => Regex.IsMatch(result.Stdout, $@"^\s*V\S*\s+{e}\s", RegexOptions.Multiline))
                .ToList();
            _log.Info(found.Count > 0
                ? $"FFmpeg hardware H.264 encoders: {string.Join(", ", found)}"
                : "No hardware H.264 encoder in FFmpeg, software encoding only");
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not detect hardware encoder ({FfmpegPath}): {ex.Message}");
        }
    }

    /// <summary>
    /// The session's recording folder, created if missing.
    /// </summary>
    public string GetRecordingDirectory(int sessionId)
    {
        var directory = _settings.GetSessionDirectory(sessionId);
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// The base path a source's chunks are named from, for example "monitor_Screen_1.ts" for the
    /// chunks "monitor_Screen_1_0000.ts", ...
    /// </summary>
    public string GetSourceOutputPath(int sessionId, string sourceType, string name)
    {
        var safeName = Regex.Replace(name, @"[^\w\-]", "_");
        var fileName = $"{sourceType}_{safeName}";
        // A base name ending in four digits would read as a chunk sequence number.
        if (Regex.IsMatch(fileName, @"\d{4}$"))
            fileName += "_";
        return Path.Combine(GetRecordingDirectory(sessionId), fileName + ".ts");
    }

    /// <summary>
    /// Starts FFmpeg. Stderr lines go to onError (or onOutput), stdout lines to onOutput, except with
    /// redirectStdin, where stdout is left to the caller as a raw stream.
    /// </summary>
    public Process StartFfmpegProcess(
        string args,
        Action<string> onOutput,
        Action<string>? onError = null,
        Action<int>? onExit = null,
        bool redirectStdin = false)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(FfmpegPath, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = redirectStdin
            },
            EnableRaisingEvents = true
        };

        var errorHandler = onError ?? onOutput;
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
                errorHandler(e.Data);
        };
        if (!redirectStdin)
        {
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                    onOutput(e.Data);
            };
        }
        process.Exited += (_, _) =>
        {
            int exitCode;
            try
            {
                // Lets the output handlers see the last lines before the exit is reported.
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            catch (Exception)
            {
                return; // Already disposed by its owner
            }
            onExit?.Invoke(exitCode);
        };

        process.Start();
        process.BeginErrorReadLine();
        if (!redirectStdin)
            process.BeginOutputReadLine();
        return process;
    }

    /// <summary>
    /// Asks FFmpeg to quit ('q' on stdin, or SIGINT on Unix) so it finishes the chunk it is writing,
    /// and kills the process tree if it has not exited after timeoutMs.
    /// </summary>
    public async Task StopFfmpegProcess(Process process, int timeoutMs)
    {
        if (process.HasExited)
            return;

        var asked = false;
        try
        {
            if (process.StartInfo.RedirectStandardInput)
            {
                process.StandardInput.Write('q');
                process.StandardInput.Flush();
                asked = true;
            }
            else if (!OperatingSystem.IsWindows())
            {
                asked = kill(process.Id, SIGINT) == 0;
            }
        }
        catch (Exception ex)
        {
            _log.Debug($"Could not ask FFmpeg (PID {process.Id}) to quit: {ex.Message}");
        }

        if (asked)
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                await process.WaitForExitAsync(cts.Token);
                return;
            }
            catch (OperationCanceledException)
            {
                _log.Warn($"FFmpeg (PID {process.Id}) did not quit within {timeoutMs} ms, killing it");
            }
        }

        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already exited
        }
        await process.WaitForExitAsync();
    }

    private const int SIGINT = 2;

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
