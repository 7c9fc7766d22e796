using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using Catalog.Dashboard;

namespace RecorderService.Recording;

using WebSocket = System.Net.WebSockets.WebSocket;

/// <summary>
/// Manages live video streaming via fragmented MP4 over WebSocket.
/// Streams from the current chunk file of an active source recording.
/// </summary>
public class LiveVideoStreamManager
{
    private readonly FfmpegHelper _ffmpegHelper;
    private readonly RecordingManager _recordingManager;
    private readonly CatalogLogger _log;
    private readonly Dictionary<int, CancellationTokenSource> _activeStreams = new();
    private readonly object _activeStreamsLock = new();

    public LiveVideoStreamManager(FfmpegHelper ffmpegHelper, RecordingManager recordingManager, CatalogLogger log)
    {
        _ffmpegHelper = ffmpegHelper;
        _recordingManager = recordingManager;
        _log = log;
    }

    /// <summary>
    /// Cancels any active stream for the given source recording.
    /// Must be called before ending a recording.
    /// </summary>
    public void CancelStreamsForSource(int sourceRecordingId)
    {
        lock (_activeStreamsLock)
        {
            if (_activeStreams.TryGetValue(sourceRecordingId, out var cts))
            {
                _log.Debug($" Cancelling stream for source {sourceRecordingId}");
                cts.Cancel();
                _activeStreams.Remove(sourceRecordingId);
            }
        }
    }

    /// <summary>
    /// Cancels all active streams. Must be called before service exit.
    /// </summary>
    public void CancelAllStreams()
    {
        lock (_activeStreamsLock)
        {
            _log.Debug($" Cancelling all {_activeStreams.Count} active streams");
            foreach (var cts in _activeStreams.Values)
            {
                cts.Cancel();
            }
            _activeStreams.Clear();
        }
    }

    /// <summary>
    /// Streams video from the specified source recording to a WebSocket client.
    /// Uses fragmented MP4 format for progressive playback.
    /// </summary>
    public async Task StreamToWebSocketAsync(WebSocket webSocket, int sourceRecordingId, CancellationToken ct)
    {
        var sourceRecording = _recordingManager.GetActiveSourceRecording(sourceRecordingId);
        if (sourceRecording == null)
        {
            await CloseWithErrorAsync(webSocket, "Source recording is not active");
            return;
        }

        _log.Info($" Starting stream for source recording {sourceRecordingId}");

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Reject duplicate connections for same source recording
        bool isDuplicate;
        // The check and the registration are taken under one lock, so of two connections arriving
        // together only the first is registered.
        lock (_activeStreamsLock)
        {
            isDuplicate = _activeStreams.TryGetValue(sourceRecordingId, out var existingCts)
                && !existingCts.IsCancellationRequested;
            // Register new stream. CancelStreamsForSource and CancelAllStreams cancel this token.
            // That stops the loop and the feeder; the socket receiver ends with the socket.
            if (!isDuplicate)
                _activeStreams[sourceRecordingId] = linkedCts;
        }
        if (isDuplicate)
        {
            _log.Debug($" Rejecting duplicate connection for source {sourceRecordingId}");
            await CloseWithErrorAsync(webSocket, "Stream already active for this source");
            return;
        }

        Process? ffmpegProcess = null;
        CancellationTokenSource? stdinFeederCts = null;
        Task? stdinFeederTask = null;
        string? currentChunkPath = null;

        try
        {
            // Start close detection in background - this will cancel linkedCts when client closes
            _ = Task.Run(async () =>
            {
                try
                {
                    var buffer = new byte[128];
                    while (!linkedCts.Token.IsCancellationRequested &&
                        webSocket.State == WebSocketState.Open)
                    {
                        // Not cancelled with the stream: a cancelled receive aborts the socket, and the
                        // close below must still be sent.
                        var receiveResult = await webSocket.ReceiveAsync(
                            new ArraySegment<byte>(buffer), CancellationToken.None);

                        if (receiveResult.MessageType == WebSocketMessageType.Close)
                        {
                            _log.Debug("WebSocket close received from client");
                            linkedCts.Cancel();
                            break;
                        }
                    }
                }
                catch (WebSocketException ex)
                {
                    _log.Debug($" WebSocket receive error: {ex.Message}");
                    linkedCts.Cancel();
                }
                catch (OperationCanceledException)
                {
                    // Expected when stream ends
                }
            }, linkedCts.Token);

            while (!linkedCts.Token.IsCancellationRequested &&
                webSocket.State == WebSocketState.Open)
            {
                // Get current chunk path
                var chunkPath = _recordingManager.GetCurrentChunkPath(sourceRecordingId);

                // No chunk yet, or its file does not exist yet. The loop polls every 500 ms until
                // the recorder creates it.
                if (string.IsNullOrEmpty(chunkPath) || !File.Exists(chunkPath))
                {
                    await Task.Delay(500, linkedCts.Token);
                    continue;
                }

                // If chunk changed or FFmpeg died, restart
                if (chunkPath != currentChunkPath)
                {
                    // Stop previous FFmpeg and feeder if running
                    if (ffmpegProcess != null)
                    {
                        _log.Debug($" Chunk changed to: {Path.GetFileName(chunkPath)}");

                        // Notify client that stream is restarting with new segment
                        try
                        {
                            var restartMsg = Encoding.UTF8.GetBytes("stream-restart");
                            await webSocket.SendAsync(new ArraySegment<byte>(restartMsg),
                                WebSocketMessageType.Text, true, linkedCts.Token);
                            _log.Debug("Sent stream-restart notification to client");
                        }
                        catch (Exception ex)
                        {
                            _log.Debug($" Failed to send restart notification: {ex.Message}");
                        }

                        // The feeder is stopped before FFmpeg so that nothing is left writing into
                        // a pipe whose process is being torn down.
                        stdinFeederCts?.Cancel();
                        if (stdinFeederTask != null)
                        {
                            try { await stdinFeederTask; } catch { }
                        }
                        await StopFfmpegAsync(ffmpegProcess);
                        ffmpegProcess = null;
                        stdinFeederTask = null;
                        stdinFeederCts?.Dispose();
                        stdinFeederCts = null;
                    }

                    currentChunkPath = chunkPath;
                    // StartFfmpegFromStdin returns null on failure despite its non-nullable
                    // signature, so this null check is the only failure signal.
                    ffmpegProcess = StartFfmpegFromStdin();
                    if (ffmpegProcess == null)
                    {
                        await CloseWithErrorAsync(webSocket, "Failed to start FFmpeg");
                        return;
                    }

                    // Start feeding the chunk file via stdin
                    stdinFeederCts = CancellationTokenSource.CreateLinkedTokenSource(linkedCts.Token);
                    // These locals pin the current feeder token, path and process for the lambda.
                    // Later passes reassign the outer fields, and the lambda would otherwise see
                    // the new values.
                    var feederCts = stdinFeederCts;
                    var capturedPath = currentChunkPath;
                    var capturedProcess = ffmpegProcess;
                    stdinFeederTask = Task.Run(async () =>
                    {
                        await FeedFileToStdinAsync(capturedProcess, capturedPath!, () =>
                            _recordingManager.GetCurrentChunkPath(sourceRecordingId), feederCts.Token);
                    }, stdinFeederCts.Token);
                }

                // Stream FFmpeg output to WebSocket
                if (ffmpegProcess != null && !ffmpegProcess.HasExited)
                {
                    // This call blocks until FFmpeg's stdout hits EOF, FFmpeg exits, or the socket
                    // closes. A chunk change is only noticed after that, when the feeder stops and
                    // FFmpeg runs out of input.
                    await StreamFfmpegOutputAsync(ffmpegProcess, webSocket, linkedCts.Token);
                }
                else if (ffmpegProcess != null && ffmpegProcess.HasExited)
                {
                    _log.Debug($" FFmpeg exited with code {ffmpegProcess.ExitCode}");
                    stdinFeederCts?.Cancel();
                    ffmpegProcess.Dispose();
                    ffmpegProcess = null;
                    stdinFeederTask = null;
                    stdinFeederCts?.Dispose();
                    stdinFeederCts = null;
                    currentChunkPath = null;
                }

                // Check for chunk change
                await Task.Delay(100, linkedCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            _log.Debug($"Cancelled");
        }
        catch (WebSocketException ex)
        {
            _log.Debug($" WebSocket error: {ex.Message}");
        }
        catch (Exception ex)
        {
            _log.Debug($" Error: {ex.Message}");
        }
        finally
        {
            // Remove from active streams
            lock (_activeStreamsLock)
            {
                // The entry is removed only if it still belongs to this call. A cancelled stream
                // may already have been removed, or replaced by a newer connection for the same
                // source, and that newer entry must survive.
                if (_activeStreams.TryGetValue(sourceRecordingId, out var currentCts) && currentCts == linkedCts)
                {
                    _activeStreams.Remove(sourceRecordingId);
                }
            }

            // Stop the stdin feeder
            stdinFeederCts?.Cancel();
            if (stdinFeederTask != null)
            {
                // The feeder is awaited before FFmpeg is stopped, because the feeder's finally
                // block still touches the process's stdin.
                try { await stdinFeederTask; } catch { }
            }
            stdinFeederCts?.Dispose();

            // Cleanup
            if (ffmpegProcess != null)
            {
                _log.Debug($"Cleaning up FFmpeg process");
                await StopFfmpegAsync(ffmpegProcess);
            }

            // Close WebSocket
            try
            {
                if (webSocket.State == WebSocketState.Open)
                {
                    // CancellationToken.None is used because linkedCts is usually already
                    // cancelled here, and the close handshake must still be attempted.
                    await webSocket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "Stream ended",
                        CancellationToken.None);
                }
            }
            catch
            {
                // Ignore close errors
            }

            _log.Debug($" Stream ended for source recording {sourceRecordingId}");
        }
    }

    /// <summary>
    /// Starts FFmpeg in stdin→stdout piping mode for fragmented MP4 output.
    /// </summary>
    private Process StartFfmpegFromStdin()
    {
        // Input options must go BEFORE -i pipe:0
        // -probesize 1000000: 1MB probe buffer
        // -analyzeduration 2000000: 2 seconds to analyze stream
        // -fflags +genpts+discardcorrupt+nobuffer: generate timestamps, skip corrupt packets
        // -c:v copy: no re-encoding, just repackage
        // -an: no audio
        // -f mp4: output as MP4 container
        // -movflags frag_keyframe+empty_moov+default_base_moof: fragmented MP4 web-streamable
        // -frag_duration 100000: 0.1 second fragments (microseconds) for low latency
        var arguments =
            "-probesize 1000000 -analyzeduration 2000000 " +
            "-fflags +genpts+discardcorrupt+nobuffer " +
            "-f mpegts -i pipe:0 " +
            $"-c:v copy -an " +
            $"-f mp4 -movflags frag_keyframe+empty_moov+default_base_moof " +
            $"-frag_duration 100000 " +
            $"pipe:1";

        try
        {
            var streamFilter = new FfmpegOutputFilter("LiveVideoStream:FFmpeg");
            var process = _ffmpegHelper.StartFfmpegProcess(
                arguments,
                onOutput: line =>
                {
                    var filtered = streamFilter.Filter(line);
                    if (filtered != null)
                        _log.Debug(filtered);
                },
                onExit: code =>
                {
                    _log.Debug($"[FFmpeg] Exited with code {code}");
                },
                redirectStdin: true);

            _log.Debug($"FFmpeg started (reading from stdin)");
            return process;
        }
        catch (Exception ex)
        {
            _log.Debug($" Failed to start FFmpeg: {ex.Message}");
            return null!;
        }
    }

    /// <summary>
    /// Feeds a data file's raw bytes to FFmpeg's stdin continuously.
    /// The file grows as data arrives, and this feeder reads all new bytes.
    /// When the chunk finalizes, data already in file is read instantly (no delay).
    /// Uses two-phase read: sends first 512KB (MPEG-TS header) then seeks to near-end,
    /// giving FFmpeg codec info immediately before the actual recent data.
    /// </summary>
    private async Task FeedFileToStdinAsync(Process ffmpegProcess, string filePath, Func<string?> getCurrentChunkPath, CancellationToken ct)
    {
        // The header has to cover the PAT/PMT tables, so FFmpeg can identify the codecs before
        // data from the live edge arrives.
        const int HeaderBytes = 512 * 1024; // 512KB for MPEG-TS header + PSI
        const int JumpBackBytes = 512 * 1024; // jump back to near-end after header
        byte[] buffer = new byte[65536]; // 64KB read buffer

        FileStream? fileStream = null;
        try
        {
            var stdinStream = ffmpegProcess.StandardInput.BaseStream;
            // FileShare.ReadWrite lets the recorder keep writing while this stream reads. Length
            // is re-read on each pass, so it reflects the growth.
            fileStream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                bufferSize: 65536, FileOptions.SequentialScan);

            var waitStart = DateTime.UtcNow;
            const double MaxWaitSeconds = 30;

            // Wait until file has enough data for the header
            while (!ct.IsCancellationRequested && !ffmpegProcess.HasExited)
            {
                var currentLength = fileStream.Length;
                if (currentLength >= HeaderBytes)
                {
                    _log.Debug($" File reached {currentLength}B, starting two-phase read");
                    break; // File is big enough, do two-phase read
                }
                // A file that is still empty after 30 seconds keeps waiting. The timeout only
                // applies once at least one byte exists, so FFmpeg is never fed from an empty
                // file.
                if (currentLength > 0 && (DateTime.UtcNow - waitStart).TotalSeconds > MaxWaitSeconds)
                {
                    // File is too small for two-phase, but has data - just read from start
                    _log.Debug($" Wait timeout, file has {currentLength}B, reading from beginning");
                    break;
                }

                var currentPath = getCurrentChunkPath();
                // A chunk that rolls over before reaching the header size is abandoned here.
                // Returning runs the finally block, which closes stdin, so FFmpeg sees end of
                // input and exits.
                if (currentPath != filePath)
                {
                    _log.Debug("Chunk changed while waiting for data");
                    return;
                }
                await Task.Delay(500, ct);
            }

            // Two-phase read: send first HeaderBytes, then seek to near-end
            var fileLength = fileStream.Length;
            // Reached with fewer than HeaderBytes only after the 30 second wait timed out, or when
            // the loop ended through cancellation or FFmpeg exiting. In that case the whole file
            // is fed from offset zero.
            if (fileLength >= HeaderBytes)
            {
                // Phase 1: Send first 512KB (MPEG-TS header with PAT/PMT)
                int headerBytesRemaining = HeaderBytes;
                while (headerBytesRemaining > 0 && !ct.IsCancellationRequested)
                {
                    var toRead = Math.Min(headerBytesRemaining, buffer.Length);
                    var bytesRead = await fileStream.ReadAsync(buffer.AsMemory(0, toRead), ct);
                    if (bytesRead == 0) break;
                    await stdinStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    headerBytesRemaining -= bytesRead;
                }

                // Phase 2: Seek to near-end, continue feeding live data
                var seekTarget = Math.Max(HeaderBytes, fileLength - JumpBackBytes);
                fileStream.Seek(seekTarget, SeekOrigin.Begin);
                _log.Debug($" Two-phase read: sent {HeaderBytes}B header, seeked to {seekTarget} (file size: {fileLength})");
            }
            else
            {
                // File smaller than header, just read from beginning
                _log.Debug($" Small file ({fileLength}B), reading from beginning");
            }

            // Continuous feed loop: read available data, feed to FFmpeg
            while (!ct.IsCancellationRequested && !ffmpegProcess.HasExited)
            {
                var currentPath = getCurrentChunkPath();
                if (currentPath != filePath)
                {
                    _log.Debug("Chunk changed, stopping stdin feeder");
                    break;
                }

                // Read whatever new data is available
                var bytesReadThisPass = 0;
                try
                {
                    var bytesRead = await fileStream.ReadAsync(buffer, ct);
                    bytesReadThisPass = bytesRead;
                    if (bytesRead > 0)
                    {
                        await stdinStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    }
                }
                catch (IOException ex)
                {
                    _log.Debug($" File read error (will retry): {ex.Message}");
                }

                // A zero-byte read means the reader has caught up with the writer, not that the
                // file is finished. Polling every 20 ms keeps latency low without a busy loop.
                if (bytesReadThisPass == 0)
                {
                    await Task.Delay(20, ct);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected
        }
        catch (Exception ex)
        {
            _log.Debug($" Stdin feeder error: {ex.Message}");
        }
        finally
        {
            fileStream?.Dispose();

            try
            {
                _log.Debug("Closing FFmpeg stdin");
                // Closing stdin gives FFmpeg end of input on every exit path, including chunk
                // change, cancellation and errors. Without it, FFmpeg could wait on the pipe
                // forever.
                ffmpegProcess.StandardInput.Close();
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads FFmpeg stdout and streams directly to WebSocket as binary messages.
    /// If FFmpeg doesn't produce output, sends text keepalives every 5s
    /// until binary streaming begins.
    /// </summary>
    private async Task StreamFfmpegOutputAsync(Process process, WebSocket webSocket, CancellationToken ct)
    {
        byte[] buffer = new byte[65536]; // 64KB buffer
        var keepaliveMessage = Encoding.UTF8.GetBytes("keepalive");
        var lastKeepalive = DateTime.UtcNow;
        var hasReceivedData = false;

        try
        {
            var stream = process.StandardOutput.BaseStream;
            while (!ct.IsCancellationRequested && webSocket.State == WebSocketState.Open && !process.HasExited)
            {
                // Each read gets its own 1 s timeout, linked to the caller's token. The when
                // filter below tells a timeout apart from a real cancellation, and only real
                // cancellation escapes to the outer handler.
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                readCts.CancelAfter(1000); // 1s timeout per read cycle

                int bytesRead;
                try
                {
                    bytesRead = await stream.ReadAsync(buffer, readCts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Read timed out but our token wasn't cancelled - keepalive
                    if (webSocket.State != WebSocketState.Open)
                    {
                        _log.Debug("WebSocket closed during read");
                        return;
                    }

                    // Only send keepalive if we haven't received actual data
                    // and 5s have passed since last keepalive
                    if (!hasReceivedData && (DateTime.UtcNow - lastKeepalive).TotalSeconds >= 5)
                    {
                        try
                        {
                            await webSocket.SendAsync(
                                new ArraySegment<byte>(keepaliveMessage),
                                WebSocketMessageType.Text,
                                true,
                                ct);
                            lastKeepalive = DateTime.UtcNow;
                        }
                        catch
                        {
                            // WebSocket closed, exit
                            return;
                        }
                    }

                    continue; // Retry read
                }

                // A zero-byte read is stdout EOF. This returns to the caller, which then sees
                // HasExited and restarts FFmpeg.
                if (bytesRead == 0)
                {
                    _log.Debug("FFmpeg stdout EOF");
                    break;
                }

                if (!hasReceivedData)
                {
                    hasReceivedData = true;
                    _log.Debug("First data from FFmpeg, streaming to client");
                }

                await webSocket.SendAsync(
                    new ArraySegment<byte>(buffer, 0, bytesRead),
                    WebSocketMessageType.Binary,
                    true,
                    ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when stream is cancelled
        }
        catch (Exception ex)
        {
            _log.Debug($" Error streaming: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops an FFmpeg process gracefully.
    /// </summary>
    private async Task StopFfmpegAsync(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                _log.Debug("Stopping FFmpeg process...");

                // Close stdout first to unblock any reads
                try
                {
                    // Closing stdout unblocks a pending ReadAsync in StreamFfmpegOutputAsync
                    // before the process is waited on or killed.
                    process.StandardOutput.Close();
                }
                catch { }

                // Give FFmpeg 500ms to exit gracefully
                if (!process.WaitForExit(500))
                {
                    _log.Debug("Force killing FFmpeg");
                    try
                    {
                        // entireProcessTree also kills any child processes, so none are left
                        // holding the pipes.
                        process.Kill(entireProcessTree: true);
                    }
                    catch (Exception ex)
                    {
                        _log.Debug($" Kill failed: {ex.Message}");
                    }
                }

                // Always wait for complete exit
                await Task.Run(() => process.WaitForExit(2000));
            }
            _log.Debug($" FFmpeg stopped (exited: {process.HasExited})");
        }
        catch (Exception ex)
        {
            _log.Debug($" Error stopping FFmpeg: {ex.Message}");
        }
        finally
        {
            // Disposal happens on every path, so callers must not touch the process after this
            // call.
            try { process.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Closes WebSocket with an error message.
    /// </summary>
    private async Task CloseWithErrorAsync(WebSocket webSocket, string message)
    {
        _log.Debug($" Closing with error: {message}");
        if (webSocket.State == WebSocketState.Open)
        {
            // Only an open socket is closed. Any other state, such as CloseReceived, returns
            // without sending a close frame.
            await webSocket.CloseAsync(
                WebSocketCloseStatus.InvalidPayloadData,
                message,
                CancellationToken.None);
        }
    }
}
