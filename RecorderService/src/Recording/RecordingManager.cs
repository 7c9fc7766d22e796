using Microsoft.AspNetCore.WebSockets;
using Catalog.Dashboard;
using Microsoft.EntityFrameworkCore;
using RecorderService.Data;
using RecorderService.Data.Entities;
using RecorderService.Services;
using RecorderService.Sources;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RecorderService.Recording;

/// <summary>
/// Drives one recording session at a time across several sources, each recorded by its own FFmpeg
/// process. Its state fields are read and written from API calls, FFmpeg output and exit callbacks,
/// the file watcher and two timers.
/// </summary>
public class RecordingManager
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ChunkProcessor _chunkProcessor;
    private readonly SessionPostProcessor _sessionPostProcessor;
    private readonly WebSocket.RecorderWebSocketManager _wsManager;
    private readonly FfmpegHelper _ffmpegHelper;
    private readonly CatalogLogger _log;
    private LiveVideoStreamManager? _liveVideoStreamManager;

    private ActiveSession? _currentSession;
    private bool _isPaused;
    private bool _isStopping;
    private bool _isHandlingFailure; // Prevents re-entrancy in failure handler
    /// <summary>
    /// Volatile because it is set from an FFmpeg output callback and read from exit callbacks and
    /// timer threads.
    /// </summary>
    private volatile bool _uacDetected;
    private System.Threading.Timer? _uacRecoveryTimer;
    private System.Threading.Timer? _healthCheckTimer;
    private FileSystemWatcher? _chunkWatcher;
    // Concurrent, because the watcher, the failure handler and the API enumerate and change it
    // from different threads.
    private readonly ConcurrentDictionary<int, ActiveSourceRecording> _activeRecordings = new();

    // Track failed sources both during recording (to continue with other sources) and after completion (for UI)
    private readonly List<FailedSourceInfo> _failedSources = new();
    private readonly object _failureLock = new();
    private readonly object _pauseLock = new();

    public RecordingManager(
        IServiceScopeFactory scopeFactory,
        ChunkProcessor chunkProcessor,
        SessionPostProcessor sessionPostProcessor,
        WebSocket.RecorderWebSocketManager wsManager,
        FfmpegHelper ffmpegHelper,
        CatalogLogger log)
    {
        _scopeFactory = scopeFactory;
        _chunkProcessor = chunkProcessor;
        _sessionPostProcessor = sessionPostProcessor;
        _wsManager = wsManager;
        _ffmpegHelper = ffmpegHelper;
        _log = log;
    }

    public void SetLiveVideoStreamManager(LiveVideoStreamManager manager)
    {
        _liveVideoStreamManager = manager;
    }

    private SessionService GetSessionService(IServiceScope scope) =>
        scope.ServiceProvider.GetRequiredService<SessionService>();

    private ChunkService GetChunkService(IServiceScope scope) =>
        scope.ServiceProvider.GetRequiredService<ChunkService>();

    private ProfileService GetProfileService(IServiceScope scope) =>
        scope.ServiceProvider.GetRequiredService<ProfileService>();

    /// <summary>
    /// A paused session still has a current session, but it does not count as recording.
    /// </summary>
    public bool IsRecording => _currentSession != null && !_isPaused;
    public bool IsPaused => _isPaused;
    public int? CurrentSessionId => _currentSession?.SessionId;

    /// <summary>
    /// Called on startup to detect the hardware encoder, restore paused sessions
    /// and mark sessions interrupted while recording as finished.
    /// </summary>
    public async Task Initialize()
    {
        _log.Debug("Initializing...");

        // Detect hardware encoder on startup
        _ffmpegHelper.DetectHardwareEncoder();

        // Check for paused sessions
        using var scope = _scopeFactory.CreateScope();
        var sessionService = GetSessionService(scope);
        var pausedSessions = await sessionService.ListAsync(new SessionListRequest("paused"));
        if (pausedSessions.Items.Count > 0)
        {
            _log.Info($"Found {pausedSessions.Items.Count} paused sessions - restoring state");

            // Only the first paused session is restored into memory. Any other paused sessions
            // keep their paused status in the database.
            var pausedSession = await sessionService.GetAsync(pausedSessions.Items[0].Id);
            if (pausedSession != null)
            {
                _currentSession = new ActiveSession
                {
                    SessionId = pausedSession.Id,
                    Description = pausedSession.Description,
                    StartedAt = pausedSession.StartedAt,
                    LastPausedAt = pausedSession.PausedAt,
                    TotalPausedSeconds = pausedSession.TotalPausedSeconds
                };
                _isPaused = true;

                // Its sources are restored as ResumeRecording restarts them: numbering goes on
                // after the last saved chunk. Failed sources, and those whose device is gone, stay
                // out.
                var chunkService = GetChunkService(scope);
                foreach (var sr in pausedSession.SourceRecordings.Where(sr => sr.Status == "recording" && sr.Device != null))
                {
                    var sourceInfo = new SourceInfo
                    {
                        DeviceId = sr.Device!.Id,
                        Type = sr.SourceType,
                        DeviceIdentifier = sr.Device.DeviceId,
                        Name = sr.SourceName ?? sr.Device.Name,
                        DeviceConfig = DeviceConfig.Parse(sr.Config)
                    };
                    var source = CreateSource(sourceInfo);
                    if (source == null)
                        continue;
                    var chunks = await chunkService.GetBySourceRecordingAsync(sr.Id);
                    _activeRecordings[sr.Id] = new ActiveSourceRecording
                    {
                        SourceRecordingId = sr.Id,
                        SessionId = sr.SessionId,
                        Source = source,
                        EncodingConfig = BuildEncodingConfig(sourceInfo.DeviceConfig, pausedSession),
                        BasePath = sr.BasePath!,
                        Offset = sr.OffsetSeconds,
                        PendingChunkSequence = chunks.Select(c => c.Sequence).DefaultIfEmpty().Max()
                    };
                }
                // Both run through a pause, as they do for a session paused in this run.
                StartChunkWatcher(pausedSession.Id);
                StartHealthCheckTimer(pausedSession.Id);
                _log.Info($"Restored paused session {pausedSession.Id} with {_activeRecordings.Count} sources");
            }
        }

        // Sessions still marked "recording" at startup lost their FFmpeg processes with the
        // service. Nothing can be resumed, so they are only stopped.
        var recordingSessions = await sessionService.ListAsync(new SessionListRequest("recording"));
        if (recordingSessions.Items.Count > 0)
        {
            _log.Info($"Found {recordingSessions.Items.Count} interrupted sessions - marking as finished");
            foreach (var session in recordingSessions.Items)
            {
                await sessionService.StopAsync(session.Id);
            }
        }

        _log.Debug("Initialized");
    }

    /// <summary>
    /// Returns current recording status including session details and failed sources.
    /// </summary>
    public async Task<RecordingStatus> GetStatusAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var chunkService = GetChunkService(scope);

        var pendingChunks = await chunkService.GetPendingProcessingAsync();

        List<FailedSourceInfo> failedSources;
        lock (_failureLock)
        {
            // Copied under the lock so the status holds a snapshot that later failures cannot
            // change.
            failedSources = _failedSources.ToList();
        }

        return new RecordingStatus
        {
            IsRecording = IsRecording,
            IsPaused = IsPaused,
            SessionId = CurrentSessionId,
            Description = _currentSession?.Description,
            TotalSeconds = _currentSession?.TotalSeconds ?? 0,
            StartedAt = _currentSession?.StartedAt,
            ActiveSources = _activeRecordings.Count,
            PendingChunks = pendingChunks.Count,
            FailedSources = failedSources
        };
    }

    /// <summary>
    /// Gets the current chunk path being written to for a specific source recording.
    /// Returns null if no chunk is being written or if the source recording is not active.
    /// </summary>
    public string? GetCurrentChunkPath(int sourceRecordingId)
    {
        if (_activeRecordings.TryGetValue(sourceRecordingId, out var recording))
        {
            return recording.PendingChunkPath;
        }
        return null;
    }

    /// <summary>
    /// Gets the active source recording for a specific source recording ID.
    /// Returns null if not recording. Does NOT throw if paused (returns state for paused sources).
    /// </summary>
    public ActiveSourceRecording? GetActiveSourceRecording(int sourceRecordingId)
    {
        _activeRecordings.TryGetValue(sourceRecordingId, out var recording);
        return recording;
    }

    /// <summary>
    /// Gets all active source recordings.
    /// Returns empty dictionary if not recording.
    /// </summary>
    public IReadOnlyDictionary<int, ActiveSourceRecording> GetActiveRecordings()
    {
        // This is the live dictionary, not a copy, so callers see entries being added and removed.
        return _activeRecordings;
    }

    /// <summary>
    /// Starts a new recording session using the specified profile (or default).
    /// </summary>
    public async Task<RecordingStartResult> StartRecording(RecordingStartRequest request)
    {
        // A paused session also blocks a new start, because it keeps _currentSession set.
        if (_currentSession != null)
        {
            throw new InvalidOperationException("A recording session is already active");
        }

        _log.Info($"Starting recording{(request.ProfileId.HasValue ? $" with profile {request.ProfileId}" : " with default profile")}");

        using var scope = _scopeFactory.CreateScope();
        var sessionService = GetSessionService(scope);
        var profileService = GetProfileService(scope);

        // Create session in database
        var session = await sessionService.CreateAsync(request.ProfileId, request.Description);
        _log.Info($"Created session {session.Id}");

        // Set chunk processing state from session config
        _chunkProcessor.ProcessWhileRecording = session.ProcessWhileRecording;

        // Get sources from profile - only enabled devices get recorded
        List<SourceInfo> sourcesToRecord;
        if (request.ProfileId.HasValue)
        {
            var profile = await profileService.GetAsync(request.ProfileId.Value);
            if (profile == null)
            {
                await sessionService.DeleteAsync(session.Id);
                throw new InvalidOperationException($"Profile {request.ProfileId} not found");
            }
            // Disabled devices and entries without a loaded device are skipped. The Device!
            // dereference below relies on this filter.
            sourcesToRecord = profile.ProfileDevices
                .Where(pd => pd.Device?.IsEnabled == true)  // Only include enabled devices
                .Select(pd => new SourceInfo
                {
                    DeviceId = pd.DeviceId,
                    Type = pd.Device!.Type,
                    DeviceIdentifier = pd.Device.DeviceId,
                    Name = pd.Device.Name,
                    DeviceConfig = DeviceConfig.Parse(pd.Config)  // Parse config JSON
                })
                .ToList();
        }
        else
        {
            // Use default profile
            var defaultProfile = await profileService.GetDefaultAsync();
            if (defaultProfile != null)
            {
                sourcesToRecord = defaultProfile.ProfileDevices
                    .Where(pd => pd.Device?.IsEnabled == true)  // Only include enabled devices
                    .Select(pd => new SourceInfo
                    {
                        DeviceId = pd.DeviceId,
                        Type = pd.Device!.Type,
                        DeviceIdentifier = pd.Device.DeviceId,
                        Name = pd.Device.Name,
                        DeviceConfig = DeviceConfig.Parse(pd.Config)  // Parse config JSON
                    })
                    .ToList();
            }
            else
            {
                await sessionService.DeleteAsync(session.Id);
                throw new InvalidOperationException("No profile specified and no default profile exists");
            }
        }

        if (sourcesToRecord.Count == 0)
        {
            await sessionService.DeleteAsync(session.Id);
            throw new InvalidOperationException("No enabled sources to record");
        }

        // Clear failed sources from previous recording
        lock (_failureLock)
        {
            _failedSources.Clear();
        }
        // Reset so a UAC flag left over from an earlier session does not suppress failure handling
        // in this one.
        _uacDetected = false;

        // Start watching for new chunk files
        StartChunkWatcher(session.Id);

        // Start FFmpeg processes one after another and WAIT for each to start successfully
        // If ANY source fails to start, abort the entire session
        string? failedSourceName = null;

        // Sources are started one at a time, and each waits until FFmpeg reports it has started.
        // The first source that fails stops the loop.
        foreach (var sourceInfo in sourcesToRecord)
        {
            var source = CreateSource(sourceInfo);
            if (source == null)
            {
                // Unknown source type - this is a critical failure
                failedSourceName = $"{sourceInfo.Type}:{sourceInfo.DeviceIdentifier}";
                _log.Error($"Failed to create source: {failedSourceName}");
                break;
            }

            try
            {
                var encodingConfig = BuildEncodingConfig(sourceInfo.DeviceConfig, session);
                var startedRecording = await StartSourceRecording(session.Id, sourceInfo, source, encodingConfig, sessionService);
                _activeRecordings[startedRecording.SourceRecordingId] = startedRecording;
                TakeUpFirstChunk(startedRecording, 0);
            }
            catch (Exception ex)
            {
                failedSourceName = source.Name;
                _log.Error($"Failed to start recording for {source.Name}: {ex.Message}");
                break;
            }
        }

        // Check if any sources failed to start
        if (failedSourceName != null)
        {
            _log.Error($"Aborting session due to source failure: {failedSourceName}");

            // Stop the file watcher
            _chunkWatcher?.Dispose();
            _chunkWatcher = null;

            // Stop any FFmpeg processes that were started
            _isStopping = true;
            foreach (var kv in _activeRecordings)
            {
                var recording = kv.Value;
                try
                {
                    await _ffmpegHelper.StopFfmpegProcess(recording.Process, 5000);
                }
                catch
                {
                    // Ignore errors during cleanup
                }
            }
            _activeRecordings.Clear();
            _isStopping = false;

            // Delete the session that failed to start
            await sessionService.DeleteAsync(session.Id);

            DashboardNotifier.SendCriticalAlert("recorder", $"Recording failed to start: {failedSourceName} failed to initialize");

            throw new InvalidOperationException($"Failed to start recording: {failedSourceName} failed to initialize");
        }

        // Calculate offsets from earliest start time
        var firstTime = _activeRecordings.Values.Min(r => r.StartedAt);
        foreach (var kv in _activeRecordings)
        {
            var recording = kv.Value;
            var offset = recording.StartedAt - firstTime;
            recording.Offset = offset.TotalSeconds;
            await sessionService.UpdateSourceRecordingOffsetAsync(recording.SourceRecordingId, offset.TotalSeconds);
        }

        // Start health check timer to detect dead FFmpeg processes
        StartHealthCheckTimer(session.Id);

        // _currentSession is set last. Until this point IsRecording is false, and StartedAt is the
        // earliest source start, not the time of the request.
        _currentSession = new ActiveSession
        {
            SessionId = session.Id,
            Description = request.Description,
            StartedAt = firstTime
        };
        _isPaused = false;

        await _wsManager.SendSessionStarted(session.Id);
        await _wsManager.BroadcastStatus(await GetStatusAsync());

        return new RecordingStartResult
        {
            SessionId = session.Id,
            StartedAt = firstTime
        };
    }

    /// <summary>
    /// Builds the encoding config from device config (parsed from profile device Config JSON).
    /// Local encoding params use sensible defaults; cloud parameters (codec, bitrate) are optional.
    /// </summary>
    private static SourceEncodingConfig BuildEncodingConfig(DeviceConfig? deviceConfig, Session session)
    {
        // Convert bitrate from bits/s to kbits/s (default 750k)
        var maxRateKbps = deviceConfig?.Bitrate.HasValue == true ? deviceConfig.Bitrate.Value / 1000 : 750;

        return new SourceEncodingConfig(
            Codec: deviceConfig?.Codec ?? "libx264",  // Default to libx264 (FFmpeg determines hw vs sw)
            Crf: deviceConfig?.Crf ?? 31,
            Preset: deviceConfig?.Preset ?? "medium",
            MaxRateKbps: maxRateKbps,
            ChunkDuration: session.ChunkDurationSeconds
        );
    }

    /// <summary>
    /// Creates an IRecordSource from source info (called before starting FFmpeg)
    /// </summary>
    private IRecordSource? CreateSource(SourceInfo sourceInfo)
    {
        // Matching ignores case. An unknown type returns null, which StartRecording treats as a
        // failure of the whole session. Monitors default to 1 fps and cameras to 30 fps.
        return sourceInfo.Type.ToLowerInvariant() switch
        {
            "monitor" => new MonitorSource(sourceInfo.DeviceIdentifier, sourceInfo.Name, sourceInfo.Width ?? 1920, sourceInfo.Height ?? 1080, sourceInfo.Fps ?? 1, 0, 0, false),
            "camera" => new CameraSource(sourceInfo.DeviceIdentifier, sourceInfo.Name, sourceInfo.Width ?? 1280, sourceInfo.Height ?? 720, sourceInfo.Fps ?? 30),
            "audio" => new AudioSource(sourceInfo.DeviceIdentifier, sourceInfo.Name, sourceInfo.IsOutput ?? false, sourceInfo.Volume ?? 1.0f),
            "ipcamera" => new IpCameraSource(sourceInfo.DeviceIdentifier, sourceInfo.Name,
                sourceInfo.Host ?? "", sourceInfo.Port ?? 554, sourceInfo.Username, sourceInfo.Password, "tcp", false),
            _ => null
        };
    }

    /// <summary>
    /// Starts recording for a source (creates DB records, builds paths, launches FFmpeg)
    /// </summary>
    private async Task<ActiveSourceRecording> StartSourceRecording(
        int sessionId,
        SourceInfo sourceInfo,
        IRecordSource source,
        SourceEncodingConfig encodingConfig,
        SessionService sessionService)
    {
        // Build output path
        var basePath = _ffmpegHelper.GetSourceOutputPath(sessionId, source.SourceType, source.Name);

        // Create source recording in database with device ID and config for delete/undelete preservation
        var deviceConfigJson = sourceInfo.DeviceConfig != null
            ? JsonSerializer.Serialize(sourceInfo.DeviceConfig)
            : null;

        var sourceRecording = await sessionService.CreateSourceRecordingAsync(
            sessionId,
            sourceInfo.DeviceId,  // Pass DeviceId for delete/undelete preservation
            source.SourceType,
            source.Name,
            basePath,
            deviceConfigJson,
            sourceInfo.IsPrimary,
            sourceInfo.IsOverlay);

        // Start FFmpeg and WAIT for it to actually start recording
        // Throws if FFmpeg fails to start within timeout
        var process = await StartFfmpegWithFailureDetection(sessionId, sourceRecording.Id, source, basePath, encodingConfig);

        return new ActiveSourceRecording
        {
            SourceRecordingId = sourceRecording.Id,
            SessionId = sessionId,
            Source = source,
            Process = process,
            EncodingConfig = encodingConfig,
            BasePath = basePath,
            StartedAt = DateTime.UtcNow,
            Offset = 0
        };
    }

    /// <summary>
    /// Starts FFmpeg and waits for it to actually start recording (detects failures during startup).
    /// Throws if FFmpeg fails to start within timeout or exits during startup.
    /// </summary>
    private async Task<Process> StartFfmpegWithFailureDetection(
        int sessionId,
        int sourceRecordingId,
        IRecordSource source,
        string basePath,
        SourceEncodingConfig encodingConfig,
        int startSequence = 0)
    {
        var inputArgs = source.GetInputArgs(encodingConfig.Codec);
        var outputArgs = source.GetOutputArgs(basePath, encodingConfig, startSequence);
        // -y lets FFmpeg overwrite an existing output file without prompting.
        var args = $"-y {inputArgs} {outputArgs}";

        _log.Debug($"Starting FFmpeg for {source.Name}: {args}");

        // Create a task that completes when FFmpeg has actually started recording
        var startedTcs = new TaskCompletionSource<DateTime>();
        // This list grows without a limit until startup. The 20-second startup wait bounds it in
        // practice.
        var linesBeforeStart = new List<string>(); // Capture ALL lines before started
        var last30LinesAfterStart = new List<string>(); // Keep last 30 lines after started
        var started = false;
        var conversionFailed = false;

        // Create FFmpeg output filter for this source
        var ffmpegFilter = new FfmpegOutputFilter($"FFmpeg:{source.Name}");

        Action<string> onOutput = line =>
        {
            // Filter and log FFmpeg output through the filter
            var filtered = ffmpegFilter.Filter(line);
            if (filtered != null)
            {
                _log.Debug(filtered);
            }

            // Detect when FFmpeg actually starts recording
            if (!started)
            {
                linesBeforeStart.Add(line);

                // FFmpeg prints "Press [q] to stop" when it actually starts recording
                if (line.StartsWith("Press [q] to stop"))
                {
                    started = true;
                    startedTcs.TrySetResult(DateTime.UtcNow);
                    _log.Debug($"FFmpeg started successfully for {source.Name}");
                }
                // A segment muxer output header also counts as started
                else if (line.Contains("Output #0, stream_segment") ||
                         line.Contains("Output #0, ssegment") ||
                         line.Contains("Output #0, segment"))
                {
                    started = true;
                    startedTcs.TrySetResult(DateTime.UtcNow);
                    _log.Debug($"FFmpeg started successfully for {source.Name} (segment output)");
                }
            }
            else
            {
                // Keep rolling buffer of last 30 lines after start
                if (last30LinesAfterStart.Count >= 30)
                {
                    last30LinesAfterStart.RemoveAt(0);
                }
                last30LinesAfterStart.Add(line);
            }

            // Handle failures after startup
            if (started)
                HandleFfmpegStderr(sourceRecordingId, line);

            // Detect conversion failure (signal loss, etc.)
            if (line == "Conversion failed!")
            {
                var beforeOutput = string.Join("\n", linesBeforeStart);
                var afterOutput = string.Join("\n", last30LinesAfterStart);
                _log.Error($"FFmpeg conversion failed for {source.Name}. Output before start:\n{beforeOutput}\nLast lines after start:\n{afterOutput}");

                if (!started)
                {
                    startedTcs.TrySetException(new InvalidOperationException($"FFmpeg conversion failed for {source.Name}"));
                }
                else
                {
                    // Clear started so OnExit doesn't double-trigger
                    // Ignore conversion failures caused by UAC hijacking the desktop
                    if (_uacDetected)
                    {
                        _log.Info($"Ignoring conversion failure for {source.Name} - UAC pause in progress");
                        started = false;
                        conversionFailed = true;
                    }
                    else
                    {
                        started = false;
                        conversionFailed = true;
                        // Fire-and-forget, because this runs inside FFmpeg's output callback.
                        _ = HandleRecordingFailureAsync(sessionId, sourceRecordingId, source.Name);
                    }
                }
            }
        };

        var process = _ffmpegHelper.StartFfmpegProcess(
            args,
            onOutput,
            onOutput,
            exitCode =>
            {
                // When conversionFailed is set here, the startup task has already been faulted by
                // the conversion-failure branch.
                if (!started && !conversionFailed)
                {
                    // FFmpeg exited before starting - this is a failure
                    var beforeOutput = string.Join("\n", linesBeforeStart);
                    _log.Error($"FFmpeg exited during startup for {source.Name} (exit code {exitCode}). Output:\n{beforeOutput}");
                    startedTcs.TrySetException(new InvalidOperationException($"FFmpeg process exited before recording started for {source.Name}"));
                }
                else if (started && !conversionFailed && !_isStopping && !_uacDetected)
                {
                    // FFmpeg exited after starting but not handled by conversion failure - this is also a failure
                    var afterOutput = string.Join("\n", last30LinesAfterStart);
                    _log.Error($"FFmpeg process exited unexpectedly for {source.Name} (exit code {exitCode}). Last lines:\n{afterOutput}");
                    // Clear started so we don't double-trigger
                    started = false;
                    conversionFailed = true;
                    _ = HandleRecordingFailureAsync(sessionId, sourceRecordingId, source.Name);
                }
            },
            false
        );

        // Wait for FFmpeg to actually start (with 20 second timeout)
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(20));
        // Whichever comes first wins: the start marker, a startup failure (faulted task), or the
        // 20-second timeout.
        var completedTask = await Task.WhenAny(startedTcs.Task, timeoutTask);

        if (completedTask == timeoutTask)
        {
            // Log all stderr lines captured before timeout
            var stderrOutput = string.Join("\n", linesBeforeStart);
            _log.Error($"FFmpeg startup timeout for {source.Name}. Output:\n{stderrOutput}");

            // The whole process tree is killed. Exceptions are ignored because the process may
            // already have exited.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException($"FFmpeg failed to start recording within 20 seconds for {source.Name}");
        }

        // Check if the task faulted (exit before starting)
        if (startedTcs.Task.IsFaulted)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            // Rethrows the original exception rather than the AggregateException wrapper.
            throw startedTcs.Task.Exception!.InnerException ?? startedTcs.Task.Exception!;
        }

        return process;
    }

    /// <summary>
    /// Handles FFmpeg stderr output for failure detection.
    /// Auto-pauses when UAC (User Account Control) is detected on Windows.
    /// </summary>
    private void HandleFfmpegStderr(int recordingId, string line)
    {
        // Detect UAC (User Account Control) - causes desktop loss
        if (OperatingSystem.IsWindows())
        {
            // "AcquireNextFrame failed: 887a0026" = desktop duplication access denied (UAC/secure desktop)
            // This is the most reliable UAC signal - FFmpeg loses desktop access when UAC is active
            if (line.Contains("AcquireNextFrame failed: 887a0026") ||
                line.Contains("Desktop duplication access denied"))
            {
                _log.Info("UAC detected, auto-pausing...");
                _uacDetected = true;
                // Fire-and-forget from the output callback. _uacDetected is set before the pause,
                // so the exits it causes are not treated as failures.
                _ = PauseRecording(becauseOfUac: true);
                return;
            }

        }
    }

    /// <summary>
    /// Handles the failure of a source recording: marks it failed, finalizes its pending chunk,
    /// and stops the whole session if no other source is still recording.
    /// </summary>
    private async Task HandleRecordingFailureAsync(int sessionId, int sourceRecordingId, string sourceName, SessionService? sessionService = null)
    {
        // Several paths can report the same source: conversion failure, the exit callback and the
        // health check. Only the first call for a source does the work.
        _log.Error($"Recording failed for {sourceName}");

        try
        {
            if (sessionService != null)
            {
                await sessionService.UpdateSourceRecordingStatusAsync(sourceRecordingId, "failed");
            }
            else
            {
                using var scope = _scopeFactory.CreateScope();
                var sessionSvc = GetSessionService(scope);
                await sessionSvc.UpdateSourceRecordingStatusAsync(sourceRecordingId, "failed");
            }

            // Always check active recordings after marking failed — is this the last one?
            ActiveSourceRecording? failedRecording = null;
            bool shouldFailEntireSession;
            int remainingActiveCount;

            lock (_failureLock)
            {
                // Duplicate reports for a source return here. This check happens after the status
                // update above, so a duplicate call still writes "failed" again.
                var alreadyFailed = _failedSources.Any(f => f.SourceRecordingId == sourceRecordingId);
                if (alreadyFailed)
                {
                    _log.Info($"Source {sourceName} failure already handled, skipping");
                    return;
                }

                _failedSources.Add(new FailedSourceInfo
                {
                    SourceRecordingId = sourceRecordingId,
                    SourceName = sourceName,
                    FailedAt = DateTime.UtcNow
                });

                // Remove from active recordings - get recording info for pending chunk
                _activeRecordings.TryGetValue(sourceRecordingId, out failedRecording);
                _activeRecordings.TryRemove(sourceRecordingId, out _);
                remainingActiveCount = _activeRecordings.Count;

                // Check if this was the last active source
                shouldFailEntireSession = remainingActiveCount == 0 && !_isHandlingFailure;

                if (shouldFailEntireSession)
                {
                    _isHandlingFailure = true; // Prevent re-entrancy for session-level failure
                }
            }

            // Wait for any pending chunk to be fully written by FFmpeg, then finalize it.
            // The chunk file keeps its original name and path — no file I/O needed.
            if (failedRecording?.PendingChunkPath != null && File.Exists(failedRecording.PendingChunkPath))
            {
                _log.Info($"Finalizing pending chunk for failed source {sourceName}: {failedRecording.PendingChunkPath}");
                // Gives FFmpeg a moment to release the file before the chunk is saved.
                await Task.Delay(100);
                await HandleCompletedChunkAsync(failedRecording, failedRecording.PendingChunkPath, failedRecording.PendingChunkSequence);
            }

            // Live streams of the failed source are cancelled whether or not the session
            // continues.
            _liveVideoStreamManager?.CancelStreamsForSource(sourceRecordingId);

            // If we still have active sources, continue recording
            if (!shouldFailEntireSession)
            {
                _log.Info($"Source {sourceName} failed, but {remainingActiveCount} source(s) still active - continuing recording");

                // Send source failure notification via WebSocket
                await _wsManager.SendSourceRecordingFailed(sessionId, sourceRecordingId, sourceName);

                // Send browser notification for source failure (critical alert)
                DashboardNotifier.SendCriticalAlert("recorder", $"Recording source failed: {sourceName} - recording continues with {remainingActiveCount} remaining source(s)");

                // Broadcast status to update UI
                await _wsManager.BroadcastStatus(await GetStatusAsync());
                return;
            }

            _log.Error($"All sources have failed, stopping session {sessionId}");
            // failed: true marks the session failed, skips post-processing and skips the
            // sessionStopped event, so clients get sessionFailed instead.
            await StopRecording(null, failed: true);
            await _wsManager.SendSessionFailed(sessionId, $"Recording failed: all sources failed (last: {sourceName})");

            // Send browser notification for complete failure (critical alert)
            DashboardNotifier.SendCriticalAlert("recorder", $"Recording failed: all sources failed (last: {sourceName})");

            // Cleared only after the stop completes, so the health check stays idle during the
            // stop.
            _isHandlingFailure = false;
        }
        catch (Exception ex)
        {
            _log.Error($"Error handling recording failure: {ex.Message}");
            _isHandlingFailure = false; // Reset flag on error to allow future attempts
        }
    }

    /// <summary>
    /// Watches the recording directory for new chunk files created by FFmpeg.
    /// </summary>
    private void StartChunkWatcher(int sessionId)
    {
        var directory = _ffmpegHelper.GetRecordingDirectory(sessionId);

        _chunkWatcher?.Dispose();
        _chunkWatcher = new FileSystemWatcher(directory)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            Filter = "*.*",
            IncludeSubdirectories = true,
            EnableRaisingEvents = true
        };

        // Only Created is handled. A chunk counts as complete when the next chunk of the same
        // source is created, or at pause, stop or failure.
        _chunkWatcher.Created += (_, e) => OnNewChunk(sessionId, e.FullPath);
    }

    private void OnNewChunk(int sessionId, string chunkPath)
    {
        // Find which recording this chunk belongs to by matching the file name
        // against each recording's base path
        var fileName = Path.GetFileName(chunkPath);

        foreach (var kv in _activeRecordings)
        {
            var recording = kv.Value;
            // The source is chosen by prefix match on the file name. If one source's base name is
            // a prefix of another's, the first match in dictionary order wins.
            var recordingFileName = Path.GetFileNameWithoutExtension(recording.BasePath);

            // Check if this chunk belongs to this recording
            if (fileName.StartsWith(recordingFileName))
            {
                // Check if the file name ends with a four-digit sequence and an extension (e.g., 0001.mkv)
                var match = Regex.Match(fileName, @"(\d{4})\.\w+$");
                if (!match.Success || !int.TryParse(match.Groups[1].Value, out var sequence))
                {
                    break;
                }

                // A file already taken up as pending is not counted twice.
                if (recording.PendingChunkPath == chunkPath)
                {
                    return;
                }

                // FFmpeg is writing to this chunk right now.
                // If there was a previous pending chunk for this recording, it is now complete —
                // save it to the database and spawn background processing immediately.
                if (recording.PendingChunkPath != null)
                {
                    // Fire-and-forget, so the watcher thread is not held while the database save
                    // runs.
                    _ = HandleCompletedChunkAsync(recording, recording.PendingChunkPath, recording.PendingChunkSequence);
                }

                // Update pending chunk for this recording with the path and sequence
                recording.PendingChunkPath = chunkPath;
                recording.PendingChunkSequence = sequence;

                _log.Debug($"FFmpeg started writing chunk: {fileName} (seq {sequence})");
                return;
            }
        }
    }

    /// <summary>
    /// FFmpeg creates its first chunk file while it starts, before the source is in the active
    /// recordings, so the watcher found no owner for it. It is taken up here unless the watcher has
    /// already seen a file of this run.
    /// </summary>
    private void TakeUpFirstChunk(ActiveSourceRecording recording, int startSequence)
    {
        var firstChunk = Directory.GetFiles(Path.GetDirectoryName(recording.BasePath)!,
            $"{Path.GetFileNameWithoutExtension(recording.BasePath)}_{startSequence:D4}.*").FirstOrDefault();
        if (firstChunk != null && (recording.PendingChunkPath == null || recording.PendingChunkSequence < startSequence))
        {
            OnNewChunk(recording.SessionId, firstChunk);
        }
    }

    /// <summary>
    /// Handles a pending chunk in the background: saves it to the database and triggers
    /// processing. This runs in the background to avoid blocking the caller (e.g., PauseRecording).
    /// </summary>
    private async Task HandleCompletedChunkAsync(ActiveSourceRecording recording, string chunkPath, int sequence)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var chunkService = GetChunkService(scope);

            // For audio sources, skip processing (no video transcoding or reordering needed)

            var isAudio = recording.Source.SourceType.Equals("audio", StringComparison.OrdinalIgnoreCase);

            var chunk = new Chunk
            {
                SessionId = recording.SessionId,
                SourceRecordingId = recording.SourceRecordingId,
                Sequence = sequence,
                OriginalPath = chunkPath,
                IsOriginalAvailable = true,  // Chunk file is on disk
                IsProcessed = isAudio,  // Mark audio chunks as already processed
                RecordedAt = DateTime.UtcNow
            };

            await chunkService.SaveAsync(chunk);
            _log.Debug($"Chunk completed: {Path.GetFileName(chunkPath)} (seq {sequence})");

            // Send ChunkReady notification to frontend (doesn't require ChunkProcessor)
            await _wsManager.SendChunkReady(recording.SessionId, chunk.Id, sequence, recording.Source.SourceType, new WebSocket.ChunkFiles(
                OriginalPath: chunkPath,
                LowResPath: null,
                HighResPath: null,
                CharacteristicColor: null,
                FileSize: null,
                LowResFileSize: null,
                HighResFileSize: null,
                VideoCodec: null,
                AudioCodec: null,
                Width: null,
                Height: null));

            // Spawn background processing
            _chunkProcessor.TriggerProcessing(chunk.Id);
        }
        catch (Exception ex)
        {
            _log.Error($"Error handling completed chunk: {ex.Message}");
            if (_currentSession != null)
                await _wsManager.SendError(_currentSession.SessionId, null, $"Failed to save chunk: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops the current recording session.
    /// </summary>
    public async Task<RecordingStopResult> StopRecording(string? description = null, bool failed = false)
    {
        if (_currentSession == null)
        {
            _log.Error("StopRecording failed: No active session");
            throw new InvalidOperationException("No recording session is active");
        }

        var sessionId = _currentSession.SessionId;
        _log.Debug($"Stopping recording for session {sessionId}{(failed ? " (failed)" : "")}{(_isPaused ? " (currently paused)" : " (currently recording)")}");

        // Set before the processes are stopped, so their exit callbacks do not report failures.
        _isStopping = true;

        // Cancel any active live video streams
        _liveVideoStreamManager?.CancelAllStreams();

        // Stop all FFmpeg processes - use quit command first for clean shutdown
        if (!_isPaused)
        {
            _log.Debug($"Stopping {_activeRecordings.Count} FFmpeg processes");
            foreach (var kv in _activeRecordings)
            {
                var recording = kv.Value;
                try
                {
                    _log.Debug($"Stopping FFmpeg for {recording.Source.Name} (PID: {recording.Process.Id})");
                    await _ffmpegHelper.StopFfmpegProcess(recording.Process, 5000);
                    _log.Debug($"Successfully stopped {recording.Source.Name}");
                }
                catch (Exception ex)
                {
                    _log.Error($"Error stopping {recording.Source.Name}: {ex.Message}");
                }
            }
        }
        else
        {
            _log.Debug("Session is paused, no FFmpeg processes to stop");
        }

        // Finalize any pending chunks - wait for FFmpeg to finish writing them,
        // then save, process, and clean up in the background
        _log.Debug($"Finalizing pending chunks for {_activeRecordings.Count} recordings");
        foreach (var kv in _activeRecordings)
        {
            var recording = kv.Value;
            // These saves are awaited, so every chunk is in the database before the session status
            // and chunk count are read.
            if (recording.PendingChunkPath != null && File.Exists(recording.PendingChunkPath))
            {
                _log.Debug($"Finalizing pending chunk for {recording.Source.Name}: {recording.PendingChunkPath}");
                await Task.Delay(100); // Small delay to ensure FFmpeg has fully released the file
                await HandleCompletedChunkAsync(recording, recording.PendingChunkPath, recording.PendingChunkSequence);
                recording.PendingChunkPath = null;
            }
        }

        // Update database
        using var scope = _scopeFactory.CreateScope();
        var sessionService = GetSessionService(scope);
        var chunkService = GetChunkService(scope);

        // Update description if provided
        if (!string.IsNullOrEmpty(description))
        {
            _log.Debug($"Updating session description: {description}");
            await sessionService.UpdateDescriptionAsync(sessionId, description);
        }

        // Update session status
        if (failed)
        {
            _log.Info($"Marking session {sessionId} as FAILED");
            await sessionService.FailAsync(sessionId);
        }
        else
        {
            _log.Debug($"Marking session {sessionId} as STOPPED");
            await sessionService.StopAsync(sessionId);

            // Queue for post-processing
            _log.Info($"Queueing session {sessionId} for post-processing");
            await sessionService.SetPostProcessingStatusAsync(sessionId, "pending");
            // Post-processing runs in the background, and StopRecording does not wait for it.
            _ = Task.Run(() => _sessionPostProcessor.ProcessSessionAsync(sessionId));
        }

        // Stop watcher and timers
        _chunkWatcher?.Dispose();
        _chunkWatcher = null;
        _healthCheckTimer?.Dispose();
        _healthCheckTimer = null;
        _uacRecoveryTimer?.Dispose();
        _uacRecoveryTimer = null;

        // Store session info for return result before clearing it
        var totalSeconds = _currentSession!.TotalSeconds;
        var chunks = await chunkService.ListBySessionAsync(sessionId);
        _log.Info($"Session {sessionId} total: {totalSeconds}s, {chunks.Count} chunks");

        // Clear state
        _activeRecordings.Clear();
        lock (_failureLock)
        {
            _failedSources.Clear();
        }
        _currentSession = null;
        _isPaused = false;
        _isStopping = false;
        _uacDetected = false;
        // Reset so the next session starts from its own setting.
        _chunkProcessor.ProcessWhileRecording = false; // Reset for next session

        // Notify - don't send sessionStopped if session failed (user already received sessionFailed)
        if (!failed)
        {
            _log.Debug($"Sending WebSocket sessionStopped event");
            await _wsManager.SendSessionStopped(sessionId);
        }
        else
        {
            _log.Debug($"Skipping WebSocket sessionStopped (session failed)");
        }

        _log.Debug($"Broadcasting status update");
        await _wsManager.BroadcastStatus(await GetStatusAsync());

        _log.Debug($"StopRecording completed successfully for session {sessionId}");
        return new RecordingStopResult
        {
            TotalSeconds = totalSeconds,
            ChunkCount = chunks.Count
        };
    }

    /// <summary>
    /// Pauses the current recording session, stopping all FFmpeg processes.
    /// </summary>
    public async Task PauseRecording(bool becauseOfUac = false)
    {
        if (_currentSession == null)
        {
            throw new InvalidOperationException("No recording session is active");
        }

        // Repeated UAC lines, or pause requests, can each call this method. Once a pause (or a
        // stop) is under way or the session is paused, later calls return here.
        lock (_pauseLock)
        {
            if (_isPaused || _isStopping)
            {
                return; // Already paused
            }

            // Stays set until the session is marked paused, so the exits of the stopped processes
            // are not reported as failures.
            _isStopping = true;
        }

        var sessionId = _currentSession.SessionId;
        _log.Info("Pausing recording" + (becauseOfUac ? " (UAC detected)" : ""));

        // Stop all FFmpeg processes - use quit command first for clean shutdown
        foreach (var kv in _activeRecordings)
        {
            var recording = kv.Value;
            try
            {
                await _ffmpegHelper.StopFfmpegProcess(recording.Process, 5000);
            }
            catch (Exception ex)
            {
                _log.Error($"Error pausing {recording.Source.Name}: {ex.Message}");
            }
        }

        // Save any pending chunks after stopping FFmpeg
        // This ensures all chunks from the current recording session are preserved when paused
        foreach (var kv in _activeRecordings)
        {
            var recording = kv.Value;

            // Wait for FFmpeg to finish writing the pending chunk before processing it, then save it
            if (recording.PendingChunkPath != null && File.Exists(recording.PendingChunkPath))
            {
                // Gives FFmpeg a moment to release the file before the chunk is saved.
                await Task.Delay(100); // Small delay to ensure FFmpeg has fully released the file
                await HandleCompletedChunkAsync(recording, recording.PendingChunkPath, recording.PendingChunkSequence);
                // Cleared so StopRecording does not save this chunk a second time.
                // PendingChunkSequence is kept so ResumeRecording can continue numbering after it.
                recording.PendingChunkPath = null;
            }
        }

        // Update database
        using var scope = _scopeFactory.CreateScope();
        var sessionService = GetSessionService(scope);
        await sessionService.PauseAsync(sessionId);

        // Entries stay in _activeRecordings while paused, because ResumeRecording restarts from
        // them.
        _isPaused = true;
        _currentSession.LastPausedAt = DateTime.UtcNow;

        // Start UAC recovery timer if paused due to UAC
        if (becauseOfUac && OperatingSystem.IsWindows())
        {
            StartUacRecoveryTimer();
        }

        _isStopping = false;

        await _wsManager.SendSessionPaused(sessionId);
        await _wsManager.BroadcastStatus(await GetStatusAsync());
    }

    /// <summary>
    /// Resumes a paused recording session, restarting FFmpeg processes.
    /// </summary>
    public async Task ResumeRecording()
    {
        if (_currentSession == null)
        {
            _log.Error("ResumeRecording failed: No active session");
            throw new InvalidOperationException("No recording session is active");
        }

        if (!_isPaused)
        {
            _log.Info($"ResumeRecording called but session {_currentSession.SessionId} is not paused - ignoring");
            return;
        }

        var sessionId = _currentSession.SessionId;
        _log.Info($"Resuming recording for session {sessionId} with {_activeRecordings.Count} sources");

        // Stop UAC recovery timer
        _uacRecoveryTimer?.Dispose();
        _uacRecoveryTimer = null;
        _log.Debug("Stopped UAC recovery timer");

        // Update database
        using var scope = _scopeFactory.CreateScope();
        var sessionService = GetSessionService(scope);
        await sessionService.ResumeAsync(sessionId);
        _log.Debug($"Marked session {sessionId} as resumed in database");

        // Accumulate total paused time from this pause period
        if (_currentSession.LastPausedAt.HasValue)
        {
            // Whole seconds, truncated. For example, a pause from 10:00:00 to 10:02:30.9 adds 150
            // seconds.
            var thisPauseDuration = (int)(DateTime.UtcNow - _currentSession.LastPausedAt.Value).TotalSeconds;
            _currentSession.TotalPausedSeconds += thisPauseDuration;
            _currentSession.LastPausedAt = null;
            _log.Debug($"Session was paused for {thisPauseDuration} seconds (total paused: {_currentSession.TotalPausedSeconds}s)");
        }

        // Restart FFmpeg processes for all source recordings
        var recordingsToResume = _activeRecordings.ToList();
        // Each source is added back only after its FFmpeg process has started. Sources that were
        // never restarted are left out.
        _activeRecordings.Clear(); // Clear all; re-added as each resume task completes successfully
        _log.Debug($"Restarting {recordingsToResume.Count} FFmpeg processes");

        // Track any failures during resume
        string? failedSourceName = null;

        foreach (var kv in recordingsToResume)
        {
            var id = kv.Key;
            var recording = kv.Value;
            try
            {
                // Calculate next sequence number to avoid overwriting existing chunks
                var nextSequence = recording.PendingChunkSequence + 1;

                _log.Debug($"Restarting source: {recording.Source.Name} (last sequence: {recording.PendingChunkSequence} -> next: {nextSequence})");

                // The run's first file is taken up by TakeUpFirstChunk below, later ones by the watcher
                var process = await StartFfmpegWithFailureDetection(sessionId, recording.SourceRecordingId, recording.Source, recording.BasePath, recording.EncodingConfig, nextSequence);

                // Update the recording with new process
                recording.Process = process;
                // The same entry object is reused, so its offset, base path and pending chunk
                // state carry over.
                _activeRecordings[id] = recording;
                TakeUpFirstChunk(recording, nextSequence);

                _log.Debug($"Successfully restarted {recording.Source.Name} (PID: {process.Id})");
            }
            catch (Exception ex)
            {
                // One source failed to resume - stop entire session
                failedSourceName = recording.Source.Name;
                _log.Error($"Error resuming {recording.Source.Name}: {ex.Message}");
                _log.Error($"Stack trace: {ex.StackTrace}");
                break;
            }
        }

        // Check if any sources failed to resume
        if (failedSourceName != null)
        {
            _log.Error($"Aborting resume due to source failure: {failedSourceName}");

            // Stop any FFmpeg processes that were started
            _isStopping = true;
            _log.Debug($"Stopping {_activeRecordings.Count} FFmpeg processes that were started");
            foreach (var kv in _activeRecordings)
            {
                var recording = kv.Value;
                try
                {
                    await _ffmpegHelper.StopFfmpegProcess(recording.Process, 5000);
                }
                catch
                {
                    // Ignore errors during cleanup
                }
            }
            _activeRecordings.Clear();
            _isStopping = false;

            // The watcher and the health check end with the session.
            _chunkWatcher?.Dispose();
            _chunkWatcher = null;
            _healthCheckTimer?.Dispose();
            _healthCheckTimer = null;

            // Mark session as failed
            await sessionService.FailAsync(sessionId);
            _currentSession = null;
            _isPaused = false;

            _log.Error($"Session {sessionId} marked as failed");

            await _wsManager.SendSessionFailed(sessionId, $"Failed to resume: {failedSourceName} failed to restart");
            await _wsManager.BroadcastStatus(await GetStatusAsync());
            return;
        }

        _isPaused = false;
        _isStopping = false;
        _uacDetected = false;

        _log.Debug($"Resume complete - session {sessionId} is now recording with {_activeRecordings.Count} active sources");

        await _wsManager.SendSessionResumed(sessionId);
        await _wsManager.BroadcastStatus(await GetStatusAsync());

        _log.Info($"Resume completed successfully for session {sessionId}");
    }

    /// <summary>
    /// Detects UAC prompts on Windows and auto-resumes when UAC ends.
    /// </summary>
    private void StartUacRecoveryTimer()
    {
        _uacRecoveryTimer?.Dispose();
        _uacRecoveryTimer = new System.Threading.Timer(async _ =>
        {
            if (!OperatingSystem.IsWindows())
            {
                _uacRecoveryTimer?.Dispose();
                return;
            }

            // A running consent or LogonUI process is taken as a sign that the UAC prompt is still
            // open.
            var uacRunning = Process.GetProcessesByName("consent").Length > 0 ||
                             Process.GetProcessesByName("LogonUI").Length > 0;

            // A manual resume, or a stop, has already left the paused state, so the timer shuts
            // itself down.
            if (!_isPaused)
            {
                _uacRecoveryTimer?.Dispose();
                _uacRecoveryTimer = null;
                return;
            }

            if (!uacRunning && _isPaused)
            {
                _log.Info("UAC ended, auto-resuming recording");
                _uacRecoveryTimer?.Dispose();
                _uacRecoveryTimer = null;
                // The timer is disposed before resuming, so a later tick cannot start a second
                // resume.
                await ResumeRecording();
            }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Periodically checks if FFmpeg processes are still alive.
    /// </summary>
    private void StartHealthCheckTimer(int sessionId)
    {
        _healthCheckTimer?.Dispose();
        _healthCheckTimer = new System.Threading.Timer(async _ =>
        {
            // Skipped during pause, stop, a UAC pause, a session-level failure, or when no session
            // is active, because process exits are expected then.
            if (_isPaused || _isStopping || _uacDetected || _isHandlingFailure || _currentSession == null)
                return;

            // Iterate over a snapshot since failures remove entries from the active recordings
            var recordingsSnapshot = _activeRecordings.ToList();
            foreach (var kv in recordingsSnapshot)
            {
                var sourceRecordingId = kv.Key;
                var recording = kv.Value;

                try
                {
                    if (recording.Process.HasExited)
                    {
                        var exitCode = recording.Process.ExitCode;
                        _log.Error($"Health check detected dead FFmpeg process for {recording.Source.Name} (exit code {exitCode})");
                        // Fire-and-forget to avoid blocking the timer thread
                        _ = HandleRecordingFailureAsync(sessionId, sourceRecordingId, recording.Source.Name);
                    }
                }
                catch (InvalidOperationException)
                {
                    // Process state not available — safe to ignore
                }
            }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }
}
