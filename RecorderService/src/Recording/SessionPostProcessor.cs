/*
 * Runs the ffmpeg post-processing for a finished recording session: it overlays a
 * picture-in-picture source onto the primary video, muxes audio sources into it, and can make 32x
 * time-lapse copies, chunk by chunk. ProcessSessionAsync first polls the database until no chunk
 * of the session is still pending, then loads the session with its source recordings and chunks,
 * dispatches to the merge methods, and stores the resulting file paths on the tracked chunk
 * entities, which are saved at the end. Each chunk's failure is collected into a shared error list
 * rather than aborting the session, while a wait timeout marks the whole session failed. Progress
 * and results are pushed to clients over the WebSocket manager, and ProcessPendingSessionsAsync
 * restarts sessions left pending or in progress.
 */
using Microsoft.EntityFrameworkCore;
using RecorderService.Data;
using RecorderService.Data.Entities;
using RecorderService.Sources;
using RecorderService.WebSocket;
using Catalog.Dashboard;

namespace RecorderService.Recording;

public class SessionPostProcessor : IDisposable
{
    /// <summary>
    /// Each public entry point creates its own scope and DbContext, so concurrent session runs
    /// never share a context.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly RecorderWebSocketManager _wsManager;
    private readonly FfmpegHelper _ffmpegHelper;
    private readonly CatalogLogger _log;

    public SessionPostProcessor(
        IServiceScopeFactory scopeFactory,
        RecorderWebSocketManager wsManager,
        FfmpegHelper ffmpegHelper,
        CatalogLogger log)
    {
        _scopeFactory = scopeFactory;
        _wsManager = wsManager;
        _ffmpegHelper = ffmpegHelper;
        _log = log;
    }

    public async Task ProcessSessionAsync(int sessionId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();

        // Waiting comes before loading so that the chunk paths read below reflect the finished
        // per-chunk work. Failed chunks count as done, so they do not block the wait. A timeout is
        // rethrown inside the try below, so it marks the session's post-processing failed.
        var waitForChunks = WaitForSessionChunksProcessedAsync(db, sessionId);
        // The wait must end before the query below because both use the same DbContext, and EF
        // Core does not allow overlapping operations on one context; WhenAny over a single task
        // returns once it ends without rethrowing its exception.
        await Task.WhenAny(waitForChunks);

        var session = await db.Sessions
            .Include(s => s.SourceRecordings)
            .ThenInclude(sr => sr.Chunks)
            .FirstOrDefaultAsync(s => s.Id == sessionId);

        if (session == null)
        {
            _log.Error($"Session {sessionId} not found");
            return;
        }

        // Saved before any merge work so an interrupted run stays in the "processing" state that
        // ProcessPendingSessionsAsync picks up again.
        session.PostProcessingStatus = "processing";
        await db.SaveChangesAsync();

        _log.Debug($"Post-processing session {sessionId}");
        await _wsManager.SendSessionPostProcessingStarted(sessionId);

        try
        {
            await waitForChunks;
            // Only the first recording flagged primary or overlay is used; any number of sources
            // whose type is "audio" in any letter case are mixed.
            var primary = session.SourceRecordings.FirstOrDefault(sr => sr.IsPrimary);
            var overlay = session.SourceRecordings.FirstOrDefault(sr => sr.IsOverlay);
            var audioSources = session.SourceRecordings.Where(sr => sr.SourceType.Equals("audio", StringComparison.OrdinalIgnoreCase)).ToList();

            var errors = new List<string>();

            // Overlay merging runs before audio merging, but the audio step reads the one-fps or
            // original video again, so its output does not contain the overlay.
            if (session.AutoMergeOverlay && primary != null && overlay != null)
            {
                _log.Info($"Merging overlay for session {sessionId}");
                await MergeOverlayChunksAsync(db, session, primary, overlay, errors);
            }

            if (session.AutoMergeAudio && primary != null && audioSources.Count > 0)
            {
                _log.Info($"Merging audio to video for session {sessionId}");
                await MergeAudioToVideoAsync(db, session, primary, audioSources, errors);
            }

            session.PostProcessingStatus = "completed";
            // Only the first ten messages are stored, though the log line below reports the full
            // count; a run with chunk errors still counts as completed.
            session.PostProcessingError = errors.Count > 0 ? string.Join("; ", errors.Take(10)) : null;
            session.PostProcessedAt = DateTime.UtcNow;
            // Also persists the MergedPath, WithAudioPath and speed-up paths set on the tracked
            // chunks during the merges.
            await db.SaveChangesAsync();

            if (errors.Count > 0)
            {
                _log.Warn($"Session {sessionId} post-processing completed with {errors.Count} error(s)");
            }
            else
            {
                _log.Debug($"Session {sessionId} post-processing complete");
            }
            await _wsManager.SendSessionPostProcessingCompleted(sessionId);
        }
        catch (Exception ex)
        {
            _log.Error($"Session {sessionId} post-processing failed: {ex.Message}");
            session.PostProcessingStatus = "failed";
            session.PostProcessingError = ex.Message;
            session.PostProcessedAt = DateTime.UtcNow;
            // Any chunk paths set before the exception are saved along with the failed status.
            await db.SaveChangesAsync();

            await _wsManager.SendSessionPostProcessingFailed(sessionId, ex.Message);
        }
    }

    public async Task ProcessPendingSessionsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();

        // Includes "processing" so sessions cut off mid-run are retried from the start.
        var pendingSessionIds = await db.Sessions
            .Where(s => s.PostProcessingStatus == "pending" || s.PostProcessingStatus == "processing")
            .Select(s => s.Id)
            .ToListAsync();

        if (pendingSessionIds.Count == 0)
        {
            _log.Debug("No pending sessions to process");
            return;
        }

        _log.Info($"Found {pendingSessionIds.Count} sessions pending post-processing");

        foreach (var sessionId in pendingSessionIds)
        {
            _log.Info($"Queuing session {sessionId} for post-processing recovery");
            // Each session runs on the thread pool with its own scope; this method returns after
            // queuing, not after the work finishes.
            _ = Task.Run(() => ProcessSessionAsync(sessionId));
        }
    }

    private async Task MergeOverlayChunksAsync(
        RecorderDbContext db,
        Session session,
        SourceRecording primary,
        SourceRecording overlay,
        List<string> errors)
    {
        // Chunks are paired by Sequence, so primary chunk 3 merges only with overlay chunk 3; a
        // primary chunk with no overlay partner is skipped without adding an error.
        var primaryChunks = primary.Chunks.OrderBy(c => c.Sequence).ToList();
        var overlayChunks = overlay.Chunks.OrderBy(c => c.Sequence).ToList();

        foreach (var primaryChunk in primaryChunks)
        {
            var overlayChunk = overlayChunks.FirstOrDefault(c => c.Sequence == primaryChunk.Sequence);
            if (overlayChunk == null)
                continue;

            // The one-fps rendition is preferred when it exists, falling back to the original
            // file.
            var primaryPath = primaryChunk.OneFpsPath ?? primaryChunk.OriginalPath;
            var overlayPath = overlayChunk.OneFpsPath ?? overlayChunk.OriginalPath;

            // Missing files are a silent skip, not an error, so they leave PostProcessingError
            // untouched.
            if (string.IsNullOrEmpty(primaryPath) || !File.Exists(primaryPath) ||
                string.IsNullOrEmpty(overlayPath) || !File.Exists(overlayPath))
            {
                _log.Debug($"Skipping overlay merge for chunk {primaryChunk.Id} - files not found");
                continue;
            }

            var outputDir = Path.GetDirectoryName(primaryPath)!;
            // The name comes from OriginalPath even when the directory comes from the one-fps
            // file, so the outputs keep the original chunk's base name. Once the original is
            // deleted, the one-fps file names them, so each chunk still has its own outputs.
            var baseName = Path.GetFileNameWithoutExtension(primaryChunk.OriginalPath ?? primaryPath);
            var mergedPath = Path.Combine(outputDir, baseName + "_merged.ts");
            var mergedSpeedupPath = Path.Combine(outputDir, baseName + "_merged_32x.ts");

            try
            {
                await MergeOverlayAsync(primaryPath, overlayPath, mergedPath, 
                    primary.OffsetSeconds, overlay.OffsetSeconds);

                // The output file's existence, not only the ffmpeg exit code, decides whether the
                // chunk gets a MergedPath.
                if (File.Exists(mergedPath))
                {
                    primaryChunk.MergedPath = mergedPath;
                    if (session.Create32xSpeedup)
                    {
                        // A speed-up failure is only logged inside Generate32xSpeedupAsync, so the
                        // merged path is still kept and the event reports a null speed-up path.
                        await Generate32xSpeedupAsync(mergedPath, mergedSpeedupPath);
                        if (File.Exists(mergedSpeedupPath))
                        {
                            primaryChunk.MergedSpeedupPath = mergedSpeedupPath;
                        }
                    }
                    await _wsManager.SendSessionEvent(primaryChunk.SessionId, new { evt = "chunkMerged", sessionId = primaryChunk.SessionId, chunkId = primaryChunk.Id, mergedPath, mergedSpeedupPath = File.Exists(mergedSpeedupPath) ? mergedSpeedupPath : null });
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Overlay merge failed for chunk {primaryChunk.Id}: {ex.Message}");
                errors.Add($"Overlay merge failed for chunk {primaryChunk.Id}: {ex.Message}");
                await _wsManager.SendSessionEvent(primaryChunk.SessionId, new { evt = "chunkMergeFailed", chunkId = primaryChunk.Id, error = ex.Message });
            }
        }
    }

    /// <summary>
    /// Builds and runs one ffmpeg command that draws the overlay video in the bottom-right corner
    /// of the primary video and writes video-only MPEG-TS; a non-zero exit code becomes an
    /// InvalidOperationException that the per-chunk catch records.
    /// </summary>
    private async Task MergeOverlayAsync(string primaryPath, string overlayPath, string outputPath, double primaryOffset, double overlayOffset)
    {
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        var config = PostProcessingConfig.Default;
        // Scales the overlay to one fifth of its own height, with -1 keeping its aspect ratio.
        var overlayScale = $"scale=-1:ih/5";
        // Places the overlay 20 pixels in from the right and bottom edges of the primary frame.
        var overlayPosition = "W-w-20:H-h-20";

        var args = "-y";

        // -itsoffset shifts the timestamps of the input that follows it, so each offset is applied
        // only to its own file; zero or negative offsets add nothing.
        if (primaryOffset > 0)
            args += $" -itsoffset {primaryOffset:F3}";
        args += $" -i {QuoteArg(primaryPath)}";

        if (overlayOffset > 0)
            args += $" -itsoffset {overlayOffset:F3}";
        args += $" -i {QuoteArg(overlayPath)}";

        // eof_action=pass keeps showing the primary video alone once the overlay input ends
        // instead of ending or freezing the output.
        args += $" -filter_complex \"[1:v]{overlayScale}[pip];[0:v][pip]overlay={overlayPosition}:eof_action=pass\"";
        args += $" -c:v {config.Codec} -preset {config.Preset} -crf {config.Crf}";
        args += " -pix_fmt yuv420p -profile:v high -g 60";
        // The buffer is four times the rate cap, so a MaxBitrate of 2000 gives -maxrate 2000K
        // -bufsize 8000K.
        args += $" -maxrate {config.MaxBitrate}K -bufsize {config.MaxBitrate * 4}K";
        // Audio is dropped here because audio is handled separately by MergeAudioToVideoAsync.
        args += " -an";
        args += $" -f mpegts {QuoteArg(outputPath)}";

        _log.Debug($"Merging overlay: ffmpeg {args}");

        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, args, 600000, logCommand: true);
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"Overlay merge failed: {result.Stderr}");

        await Task.CompletedTask;
    }

    private async Task MergeAudioToVideoAsync(
        RecorderDbContext db,
        Session session,
        SourceRecording primary,
        List<SourceRecording> audioSources,
        List<string> errors)
    {
        var primaryChunks = primary.Chunks.OrderBy(c => c.Sequence).ToList();

        foreach (var primaryChunk in primaryChunks)
        {
            // As with the overlay merge, the one-fps video is used when present.
            var videoPath = primaryChunk.OneFpsPath ?? primaryChunk.OriginalPath;
            if (string.IsNullOrEmpty(videoPath) || !File.Exists(videoPath))
            {
                _log.Debug($"Skipping audio merge for chunk {primaryChunk.Id} - video not found");
                continue;
            }

            var audioChunks = new List<(Chunk chunk, double offset)>();
            foreach (var audioSource in audioSources)
            {
                var audioChunk = audioSource.Chunks.FirstOrDefault(c => c.Sequence == primaryChunk.Sequence);
                // Audio is always taken from the original file; a source without a matching
                // Sequence or with a missing file is left out of this chunk's mix.
                if (audioChunk?.OriginalPath != null && File.Exists(audioChunk.OriginalPath))
                {
                    audioChunks.Add((audioChunk, audioSource.OffsetSeconds));
                }
            }

            if (audioChunks.Count == 0)
            {
                _log.Debug($"No audio chunks found for chunk {primaryChunk.Id}");
                continue;
            }

            var outputDir = Path.GetDirectoryName(videoPath)!;
            // Named like the overlay merge outputs, from the one-fps file once the original is deleted.
            var baseName = Path.GetFileNameWithoutExtension(primaryChunk.OriginalPath ?? videoPath);
            var withAudioPath = Path.Combine(outputDir, baseName + "_audio.ts");
            var withAudioSpeedupPath = Path.Combine(outputDir, baseName + "_audio_32x.ts");

            try
            {
                await AddAudioToVideoAsync(videoPath, audioChunks, withAudioPath, primary.OffsetSeconds);

                if (File.Exists(withAudioPath))
                {
                    primaryChunk.WithAudioPath = withAudioPath;
                    if (session.Create32xSpeedup)
                    {
                        await Generate32xWithAudioSpeedupAsync(withAudioPath, withAudioSpeedupPath);
                        if (File.Exists(withAudioSpeedupPath))
                        {
                            primaryChunk.WithAudioSpeedupPath = withAudioSpeedupPath;
                        }
                    }
                    await _wsManager.SendSessionEvent(primaryChunk.SessionId, new { evt = "chunkAudioMerged", chunkId = primaryChunk.Id, withAudioPath, withAudioSpeedupPath = File.Exists(withAudioSpeedupPath) ? withAudioSpeedupPath : null });
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Audio merge failed for chunk {primaryChunk.Id}: {ex.Message}");
                errors.Add($"Audio merge failed for chunk {primaryChunk.Id}: {ex.Message}");
                await _wsManager.SendSessionEvent(primaryChunk.SessionId, new { evt = "chunkAudioMergeFailed", chunkId = primaryChunk.Id, error = ex.Message });
            }
        }
    }

    /// <summary>
    /// Muxes one or more audio chunks into a video chunk, aligning them by their source offsets,
    /// and throws InvalidOperationException on a non-zero ffmpeg exit.
    /// </summary>
    private async Task AddAudioToVideoAsync(
        string videoPath,
        List<(Chunk chunk, double offset)> audioChunks,
        string outputPath,
        double videoOffset)
    {
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        var config = PostProcessingConfig.Default;
        // Offsets are made relative to the earliest source so that every delay is zero or
        // positive. Example: video 2.0 s and audio 0.5 s and 3.0 s give a minimum of 0.5, a video
        // delay of 1.5 s, and audio delays of 0 and 2.5 s.
        var minOffset = audioChunks.Select(a => a.offset).Concat(new[] { videoOffset }).Min();
        var videoOffsetAdjusted = videoOffset - minOffset;
        var audioChunksAdjusted = audioChunks.Select(a => (a.chunk, offset: a.offset - minOffset)).ToList();

        var args = "-y";

        args += $" -i {QuoteArg(videoPath)}";
        
        // Input order sets the stream indexes used below: the video is input 0 and audio chunk i
        // is input i + 1.
        foreach (var (chunk, offset) in audioChunksAdjusted)
        {
            args += $" -i {QuoteArg(chunk.OriginalPath)}";
        }

        // The plain stream-copy path is possible only with at most one audio input that needs no
        // delay and a video that needs none either.
        var hasSingleAudioWithoutOffset = audioChunksAdjusted.Count <= 1 && !audioChunksAdjusted.Any(a => a.offset > 0);
        var needsFilterComplex = !hasSingleAudioWithoutOffset || videoOffsetAdjusted > 0;

        if (needsFilterComplex)
        {
            var filterParts = new List<string>();
            var audioInputs = new List<string>();

            if (videoOffsetAdjusted > 0)
            {
                // Continuing the example, 1.5 s becomes tpad start_duration=1500ms, padding the
                // start of the video; the cast truncates fractions of a millisecond.
                var videoDelayMs = (int)(videoOffsetAdjusted * 1000);
                filterParts.Add($"[0:v]tpad=start_duration={videoDelayMs}ms[v]");
            }

            for (int i = 0; i < audioChunksAdjusted.Count; i++)
            {
                var inputIndex = i + 1;
                var offset = audioChunksAdjusted[i].offset;
                
                if (offset > 0)
                {
                    var delayMs = (int)(offset * 1000);
                    // The same delay is given for two channels, so 2.5 s becomes adelay=2500|2500
                    // on that input.
                    filterParts.Add($"[{inputIndex}:a]adelay={delayMs}|{delayMs}[a{i}]");
                    audioInputs.Add($"[a{i}]");
                }
                else
                {
                    audioInputs.Add($"[{inputIndex}:a]");
                }
            }

            // Several inputs are mixed into one [aout] stream, which then replaces the per-input
            // labels as the only audio to map.
            if (audioChunksAdjusted.Count > 1)
            {
                var audioStreams = string.Join("", audioInputs);
                filterParts.Add($"{audioStreams}amix=inputs={audioChunksAdjusted.Count}[aout]");
                audioInputs.Clear();
                audioInputs.Add("[aout]");
            }

            args += $" -filter_complex \"{string.Join(";", filterParts)}\"";
            
            if (videoOffsetAdjusted > 0)
            {
                args += " -map \"[v]\"";
            }
            else
            {
                args += " -map 0:v:0";
            }
            
            // Filter output labels ([a0], [aout]) must be mapped with their brackets, while an
            // unfiltered input such as [1:a] is mapped as the plain stream specifier 1:a.
            var audioMap = audioInputs[0].StartsWith("[a") ? audioInputs[0] : audioInputs[0].TrimStart('[').TrimEnd(']');
            args += $" -map \"{audioMap}\"";
            // A padded video comes out of the filter graph and cannot be stream-copied, so it is
            // re-encoded with the shared settings; otherwise the video is copied unchanged.
            if (videoOffsetAdjusted > 0)
            {
                args += $" -c:v {config.Codec} -preset {config.Preset} -crf {config.Crf}";
                args += " -pix_fmt yuv420p -profile:v high -g 60";
                args += $" -maxrate {config.MaxBitrate}K -bufsize {config.MaxBitrate * 4}K";
            }
            else
            {
                args += " -c:v copy";
            }
            // Filtered or mixed audio must be encoded, so it becomes AAC at 128 kbit/s.
            args += " -c:a aac -b:a 128k";
        }
        else
        {
            // Both streams are copied as-is, taking the first video stream of input 0 and the
            // first audio stream of input 1.
            args += " -c:v copy -c:a copy";
            args += " -map 0:v:0 -map 1:a:0";
        }

        args += $" -f mpegts {QuoteArg(outputPath)}";

        _log.Debug($"Adding audio to video: ffmpeg {args}");

        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, args, 600000, logCommand: true);
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"Audio merge failed: {result.Stderr}");

        await Task.CompletedTask;
    }

    /// <summary>
    /// Makes a silent 32x time-lapse; a failure is logged but not thrown, so callers check for the
    /// output file instead.
    /// </summary>
    private async Task Generate32xSpeedupAsync(string inputPath, string outputPath)
    {
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        var config = PostProcessingConfig.Default;
        // setpts=PTS/32 compresses timestamps 32-fold; for a one-fps source that yields 32 frames
        // per output second, matching -r 32, and -g 320 puts a keyframe every ten output seconds.
        // No -f is given, so the muxer follows the output extension.
        var args = $"-y -analyzeduration 100M -i {QuoteArg(inputPath)} " +
                   $"-r 32 -c:v {config.Codec} -preset {config.Preset} -crf {config.Crf} " +
                   $"-pix_fmt yuv420p -profile:v high " +
                   $"-filter:v \"setpts=PTS/32\" " +
                   $"-maxrate 5M -bufsize 20M -g 320 " +
                   $"-an {QuoteArg(outputPath)}";

        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, args, 600000, logCommand: true);
        if (result.ExitCode != 0)
        {
            _log.Error($"32x speedup failed: {result.Stderr}");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Same time-lapse as Generate32xSpeedupAsync but keeps the audio, sped up with atempo=32 and
    /// encoded as MP3; failures are likewise only logged.
    /// </summary>
    private async Task Generate32xWithAudioSpeedupAsync(string inputPath, string outputPath)
    {
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        var config = PostProcessingConfig.Default;
        var args = $"-y -analyzeduration 100M -i {QuoteArg(inputPath)} " +
                   $"-r 32 -c:v {config.Codec} -preset {config.Preset} -crf {config.Crf} " +
                   $"-pix_fmt yuv420p -profile:v high " +
                   $"-filter:v \"setpts=PTS/32\" " +
                   $"-af \"atempo=32\" " +
                   $"-maxrate 5M -bufsize 20M -g 320 " +
                   $"-c:a libmp3lame -q:a 1 {QuoteArg(outputPath)}";

        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, args, 600000, logCommand: true);
        if (result.ExitCode != 0)
        {
            _log.Error($"32x with audio speedup failed: {result.Stderr}");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Polls once a second until every chunk of the session is either processed or failed, and
    /// throws TimeoutException once more than maxWaitSeconds have passed with chunks still pending.
    /// </summary>
    private async Task WaitForSessionChunksProcessedAsync(RecorderDbContext db, int sessionId, int maxWaitSeconds = 300)
    {
        var startTime = DateTime.UtcNow;
        // Starting at MinValue makes the first pending iteration log at once; later waiting
        // messages appear at most every five seconds.
        var lastLogTime = DateTime.MinValue;

        while (true)
        {
            // Failed chunks are excluded so a chunk that will never be processed does not hold up
            // the session.
            var pendingCount = await db.Chunks
                .Where(c => c.SessionId == sessionId && !c.IsProcessed && !c.IsFailed)
                .CountAsync();

            if (pendingCount == 0)
            {
                _log.Debug($"All chunks for session {sessionId} are processed");
                return;
            }

            var elapsed = (DateTime.UtcNow - startTime).TotalSeconds;
            // The timeout is checked only after a non-zero count, so a session whose chunks finish
            // on the last poll still succeeds.
            if (elapsed > maxWaitSeconds)
            {
                _log.Error($"Timeout waiting for chunks to process for session {sessionId} ({pendingCount} still pending after {maxWaitSeconds}s)");
                throw new TimeoutException($"Timed out waiting for {pendingCount} chunk(s) to be processed after {maxWaitSeconds}s");
            }

            if ((DateTime.UtcNow - lastLogTime).TotalSeconds >= 5)
            {
                _log.Debug($"Waiting for {pendingCount} chunk(s) to be processed for session {sessionId}...");
                lastLogTime = DateTime.UtcNow;
            }

            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Wraps a path in double quotes for the ffmpeg command line and backslash-escapes embedded
    /// quotes; null becomes an empty quoted argument.
    /// </summary>
    private static string QuoteArg(string? value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Holds nothing to release, since each call disposes its own scope.
    /// </summary>
    public void Dispose()
    {
    }
}
