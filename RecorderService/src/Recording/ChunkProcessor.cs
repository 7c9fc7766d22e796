using Catalog.Dashboard;
using RecorderService.Data.Entities;
using RecorderService.Services;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RecorderService.Recording;

/// <summary>
/// Processes saved chunks one at a time on a single background worker: duration and size, a
/// thumbnail, and the one-fps, 32x, compressed, waveform and audio 32x files the session asks for.
/// Derived files sit next to the original as "&lt;chunk base name&gt;_&lt;suffix&gt;.&lt;ext&gt;", so
/// the chunk watcher never takes them for new chunks.
/// </summary>
public class ChunkProcessor
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly FfmpegHelper _ffmpegHelper;
    private readonly CatalogLogger _log;
    private readonly SemaphoreSlim _signal = new(0);
    private readonly object _workerLock = new();
    private Task? _worker;

    public ChunkProcessor(IServiceScopeFactory scopeFactory, FfmpegHelper ffmpegHelper, CatalogLogger log)
    {
        _scopeFactory = scopeFactory;
        _ffmpegHelper = ffmpegHelper;
        _log = log;
    }

    /// <summary>
    /// Set from the session's setting when a recording starts and reset at stop. While it is off,
    /// chunks of a session that is still recording or paused wait until the session has ended.
    /// </summary>
    public bool ProcessWhileRecording { get; set; }

    /// <summary>
    /// Called once at start-up, so chunks left unprocessed before a restart are picked up.
    /// </summary>
    public void Start() => Wake();

    /// <summary>
    /// Wakes the worker. It processes every pending chunk, so the id itself is not needed.
    /// </summary>
    public void TriggerProcessing(int chunkId) => Wake();

    private void Wake()
    {
        lock (_workerLock)
        {
            _worker ??= Task.Run(WorkerLoopAsync);
        }
        _signal.Release();
    }

    private async Task WorkerLoopAsync()
    {
        var skipped = false;
        while (true)
        {
            // StopRecording saves its last chunks before it marks the session finished, so chunks
            // skipped for a running session are looked at again after a few seconds.
            if (skipped)
                await _signal.WaitAsync(TimeSpan.FromSeconds(3));
            else
                await _signal.WaitAsync();
            while (_signal.Wait(0)) { } // One pass covers all signals received so far

            try
            {
                skipped = await ProcessPendingAsync();
            }
            catch (Exception ex)
            {
                _log.Error($"Chunk processing pass failed: {ex.Message}");
                skipped = false;
            }
        }
    }

    /// <summary>
    /// Returns true when chunks were left for later because their session is still running.
    /// </summary>
    private async Task<bool> ProcessPendingAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var chunkService = scope.ServiceProvider.GetRequiredService<ChunkService>();

        var skipped = false;
        foreach (var chunk in await chunkService.GetPendingProcessingAsync())
        {
            var running = chunk.Session.Status is "recording" or "paused";
            if (running && !ProcessWhileRecording)
            {
                skipped = true;
                continue;
            }

            try
            {
                await chunkService.UpdateProcessingStatusAsync(chunk.Id, ProcessChunk(chunk));
                _log.Debug($"Chunk {chunk.Id} processed");
            }
            catch (Exception ex)
            {
                _log.Error($"Chunk {chunk.Id} processing failed: {ex.Message}");
                await chunkService.UpdateProcessingStatusAsync(chunk.Id, new ChunkProcessingUpdate(IsFailed: true, FailReason: ex.Message));
            }
        }
        return skipped;
    }

    private ChunkProcessingUpdate ProcessChunk(Chunk chunk)
    {
        var session = chunk.Session;
        var input = chunk.OriginalPath!;
        var baseName = Path.Combine(Path.GetDirectoryName(input)!, Path.GetFileNameWithoutExtension(input));
        var config = PostProcessingConfig.Default;
        var video = $"-c:v {config.Codec} -preset {config.Preset} -crf {config.Crf} -pix_fmt yuv420p";
        _log.Debug($"Processing chunk {chunk.Id}: {input}");

        // Stream copy to the null muxer reads the whole file, so an unreadable chunk fails here.
        var probe = RunFfmpeg("Probe", $"-i {QuoteArg(input)} -c copy -f null -");
        var match = Regex.Match(probe, @"Duration: (\d+):(\d{2}):(\d{2}(?:\.\d+)?)");
        if (!match.Success)
            throw new InvalidOperationException("Probe failed: no duration found");
        var duration = int.Parse(match.Groups[1].Value) * 3600 + int.Parse(match.Groups[2].Value) * 60
            + double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        var hasAudio = probe.Contains("Audio:");

        // Seeking on the output side decodes up to the frame, which works on chunks with few
        // keyframes where input seeking finds nothing. A chunk of one frame has no frame after its
        // midpoint, so when the seek yields none the first frame is taken.
        var thumbnailPath = baseName + "_thumb.jpg";
        var thumbnail = $"-frames:v 1 -q:v 2 {QuoteArg(thumbnailPath)}";
        try
        {
            RunFfmpeg("Thumbnail", $"-i {QuoteArg(input)} -ss {(duration / 2).ToString("F3", CultureInfo.InvariantCulture)} {thumbnail}", thumbnailPath);
        }
        catch (InvalidOperationException)
        {
            RunFfmpeg("Thumbnail", $"-i {QuoteArg(input)} {thumbnail}", thumbnailPath);
        }

        string? oneFpsPath = null, speedupPath = null, processedPath = null, waveformPath = null, audioSpeedupPath = null;
        if (session.CreateOneFpsVersion)
        {
            // Rounding up gives every second begun a frame, so a chunk under half a second is not empty.
            oneFpsPath = baseName + "_1fps.ts";
            RunFfmpeg("One-fps version", $"-i {QuoteArg(input)} -vf fps=1:round=up {video} -an -f mpegts {QuoteArg(oneFpsPath)}", oneFpsPath);
        }
        if (session.Create32xSpeedup)
        {
            speedupPath = baseName + "_32x.ts";
            RunFfmpeg("32x speedup", $"-i {QuoteArg(input)} -filter:v \"setpts=PTS/32\" -r 32 {video} -an -f mpegts {QuoteArg(speedupPath)}", speedupPath);
        }
        if (session.CompressRecording)
        {
            processedPath = baseName + "_compressed.ts";
            RunFfmpeg("Compression", $"-i {QuoteArg(input)} {video} -maxrate {config.MaxBitrate}K -bufsize {config.MaxBitrate * 4}K -c:a aac -b:a 128k -f mpegts {QuoteArg(processedPath)}", processedPath);
        }
        if (session.CreateWaveform && hasAudio)
        {
            waveformPath = baseName + "_waveform.png";
            RunFfmpeg("Waveform", $"-i {QuoteArg(input)} -filter_complex \"showwavespic=s=1280x240\" -frames:v 1 {QuoteArg(waveformPath)}", waveformPath);
            // atempo is chained in steps of 2, since one instance may not go beyond 2x.
            audioSpeedupPath = baseName + "_audio_32x.mp3";
            RunFfmpeg("Audio 32x speedup", $"-i {QuoteArg(input)} -vn -af \"atempo=2,atempo=2,atempo=2,atempo=2,atempo=2\" -c:a libmp3lame -q:a 4 {QuoteArg(audioSpeedupPath)}", audioSpeedupPath);
        }

        return new ChunkProcessingUpdate(
            ProcessedPath: processedPath,
            OneFpsPath: oneFpsPath,
            ThumbnailPath: thumbnailPath,
            SpeedupPath: speedupPath,
            WaveformPath: waveformPath,
            AudioSpeedupPath: audioSpeedupPath,
            DurationSeconds: duration,
            FileSizeBytes: new FileInfo(input).Length,
            DeleteOriginal: !session.StoreOriginal && processedPath != null,
            MarkAsProcessed: true);
    }

    /// <summary>
    /// Returns FFmpeg's stderr. A non-zero exit code, or a missing output file, throws with the
    /// last line FFmpeg printed.
    /// </summary>
    private string RunFfmpeg(string step, string args, string? outputPath = null)
    {
        if (outputPath != null)
            File.Delete(outputPath); // So a file left by an earlier attempt does not count
        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, $"-hide_banner -nostdin -y {args}", 600000);
        var lastLine = result.Stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"{step} failed (exit code {result.ExitCode}): {lastLine}");
        if (outputPath != null && !File.Exists(outputPath))
            throw new InvalidOperationException($"{step} produced no file: {lastLine}");
        return result.Stderr;
    }

    private static string QuoteArg(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
