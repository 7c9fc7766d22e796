/*
 * Manages recording sessions through the EF Core context: it creates them with settings copied
 * from an optional profile, moves them between the "recording", "paused", "finished" and "failed"
 * status strings, lists and reads them, and deletes them together with their files on disk. Pause
 * time builds up in TotalPausedSeconds: PausedAt marks when a pause began, and resuming, stopping
 * or failing adds the elapsed whole seconds and clears it. Stopping or failing a session also sets
 * a status on that session's source recordings, which are created and updated here as well. Most
 * session methods look up the row, change it and save once, returning null or false when the id is
 * unknown. The records and classes after the service carry list, detail and source recording
 * results.
 */
using Catalog.Dashboard;
using Microsoft.EntityFrameworkCore;
using RecorderService.Data;
using RecorderService.Data.Entities;

namespace RecorderService.Services;

public class SessionService
{
    private readonly RecorderDbContext _db;
    /// <summary>
    /// Read only to resolve a session's directory when deleting.
    /// </summary>
    private readonly RecorderSettings _settings;
    /// <summary>
    /// Used only to report files or directories that could not be deleted.
    /// </summary>
    private readonly CatalogLogger _log;

    public SessionService(RecorderDbContext db, RecorderSettings settings, CatalogLogger log)
    {
        _db = db;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// A null request, or null members, means no filter, offset 0 and a page of 50. For example,
    /// with 120 matching sessions, Offset 100 and Limit 50, the response holds 20 items and a Total
    /// of 120.
    /// </summary>
    public async Task<SessionListResponse> ListAsync(SessionListRequest? request = null)
    {
        var query = _db.Sessions.AsQueryable();

        if (request?.Status != null)
            query = query.Where(s => s.Status == request.Status);

        if (request?.DateFrom != null)
        {
            // Date drops the time of day and SpecifyKind only relabels the value as UTC without
            // shifting it. So a DateFrom of 14:30 on some day matches sessions started from 00:00
            // of that day.
            var dateFrom = DateTime.SpecifyKind(request.DateFrom.Value.Date, DateTimeKind.Utc);
            query = query.Where(s => s.StartedAt >= dateFrom);
        }

        // The count runs on the filtered query before Skip and Take, so Total covers every page.
        var total = await query.CountAsync();

        // Newest sessions come first. The projection reads only the listed columns, and ChunkCount
        // is taken from the Chunks navigation inside the same query instead of from loaded chunk
        // rows.
        var sessions = await query
            .OrderByDescending(s => s.StartedAt)
            .Skip(request?.Offset ?? 0)
            .Take(request?.Limit ?? 50)
            .Select(s => new SessionListItem
            {
                Id = s.Id,
                ProfileId = s.ProfileId,
                Description = s.Description,
                StartedAt = s.StartedAt,
                EndedAt = s.EndedAt,
                TotalPausedSeconds = s.TotalPausedSeconds,
                Status = s.Status,
                PostProcessingStatus = s.PostProcessingStatus,
                ChunkCount = s.Chunks.Count,
                ServerId = s.ServerId,
                UploadedAt = s.UploadedAt
            })
            .ToListAsync();

        return new SessionListResponse(sessions, total);
    }

    /// <summary>
    /// Returns the tracked entity with its profile and each source recording's device loaded, or
    /// null when the id is unknown.
    /// </summary>
    public async Task<Session?> GetAsync(int id)
    {
        return await _db.Sessions
            .Include(s => s.Profile)
            .Include(s => s.SourceRecordings)
                .ThenInclude(sr => sr.Device)
            .FirstOrDefaultAsync(s => s.Id == id);
    }

    public async Task<SessionDetails?> GetDetailsAsync(int id)
    {
        var session = await _db.Sessions
            .Include(s => s.Profile)
            .Include(s => s.SourceRecordings)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (session == null)
            return null;

        var chunkCount = await _db.Chunks.CountAsync(c => c.SessionId == id);

        return new SessionDetails
        {
            Id = session.Id,
            ProfileId = session.ProfileId,
            ProfileName = session.Profile?.Name,
            Description = session.Description,
            StartedAt = session.StartedAt,
            EndedAt = session.EndedAt,
            PausedAt = session.PausedAt,
            TotalPausedSeconds = session.TotalPausedSeconds,
            Status = session.Status,
            ChunkCount = chunkCount,
            SourceCount = session.SourceRecordings.Count,
            ServerId = session.ServerId,
            UploadedAt = session.UploadedAt,
            CreatedAt = session.CreatedAt,
            CreateOneFpsVersion = session.CreateOneFpsVersion,
            Create32xSpeedup = session.Create32xSpeedup,
            CreateWaveform = session.CreateWaveform,
            StoreOriginal = session.StoreOriginal,
            CompressRecording = session.CompressRecording,
            ChunkDurationSeconds = session.ChunkDurationSeconds,
            AutoMergeOverlay = session.AutoMergeOverlay,
            AutoMergeAudio = session.AutoMergeAudio,
            PostProcessingStatus = session.PostProcessingStatus,
            PostProcessingError = session.PostProcessingError,
            PostProcessedAt = session.PostProcessedAt
        };
    }

    public async Task<Session> CreateAsync(int? profileId, string? description = null)
    {
        Profile? profile = null;
        if (profileId != null)
        {
            profile = await _db.Profiles.FindAsync(profileId.Value);
        }

        // Without a profile, or when the profile id is not found, the defaults below apply, such
        // as 300-second chunks and all derived outputs on except compression and processing while
        // recording; the session then links to no profile.
        var session = new Session
        {
            ProfileId = profile?.Id,
            Description = description,
            StartedAt = DateTime.UtcNow,
            Status = "recording",

            // Use profile settings or defaults
            ProcessWhileRecording = profile?.ProcessWhileRecording ?? false,
            CreateOneFpsVersion = profile?.CreateOneFpsVersion ?? true,
            Create32xSpeedup = profile?.Create32xSpeedup ?? true,
            CreateWaveform = profile?.CreateWaveform ?? true,
            StoreOriginal = profile?.StoreOriginal ?? true,
            CompressRecording = profile?.CompressRecording ?? false,
            ChunkDurationSeconds = profile?.ChunkDurationSeconds ?? 300,
            AutoMergeOverlay = profile?.AutoMergeOverlay ?? true,
            AutoMergeAudio = profile?.AutoMergeAudio ?? true
        };

        _db.Sessions.Add(session);
        await _db.SaveChangesAsync();

        return session;
    }

    public async Task<Session?> UpdateDescriptionAsync(int id, string? description)
    {
        // A null description clears the stored one.
        var session = await _db.Sessions.FindAsync(id);
        if (session == null)
            return null;

        session.Description = description;
        await _db.SaveChangesAsync();

        return session;
    }

    /// <summary>
    /// A null flag leaves that setting unchanged. The save still runs when both flags are null.
    /// </summary>
    public async Task<Session?> UpdateSettingsAsync(int id, bool? autoMergeOverlay, bool? autoMergeAudio)
    {
        var session = await _db.Sessions.FindAsync(id);
        if (session == null)
            return null;

        if (autoMergeOverlay != null)
            session.AutoMergeOverlay = autoMergeOverlay.Value;
        if (autoMergeAudio != null)
            session.AutoMergeAudio = autoMergeAudio.Value;

        await _db.SaveChangesAsync();
        return session;
    }

    /// <summary>
    /// Calling this again overwrites both the server id and the upload time.
    /// </summary>
    public async Task<Session?> SetServerIdAsync(int id, int serverId)
    {
        var session = await _db.Sessions.FindAsync(id);
        if (session == null)
            return null;

        session.ServerId = serverId;
        session.UploadedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        return session;
    }

    /// <summary>
    /// Only a "recording" session can be paused. Null is returned both for an unknown id and for a
    /// wrong status, so callers cannot tell those two cases apart.
    /// </summary>
    public async Task<Session?> PauseAsync(int id)
    {
        var session = await _db.Sessions.FindAsync(id);
        if (session == null || session.Status != "recording")
            return null;

        session.Status = "paused";
        // This is the start of the current pause. ResumeAsync, StopAsync and FailAsync measure the
        // pause from it.
        session.PausedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        return session;
    }

    public async Task<Session?> ResumeAsync(int id)
    {
        var session = await _db.Sessions.FindAsync(id);
        if (session == null || session.Status != "paused")
            return null;

        // The pause length is cut to whole seconds, so a 90.7-second pause adds 90. If PausedAt is
        // null, the status still returns to "recording" but no time is added.
        if (session.PausedAt != null)
        {
            var pauseDuration = (int)(DateTime.UtcNow - session.PausedAt.Value).TotalSeconds;
            session.TotalPausedSeconds += pauseDuration;
        }

        session.Status = "recording";
        session.PausedAt = null;
        await _db.SaveChangesAsync();

        return session;
    }

    /// <summary>
    /// This has no status guard, so it acts on a session in any state. Calling it again on a
    /// finished session sets EndedAt to the current time once more.
    /// </summary>
    public async Task<Session?> StopAsync(int id)
    {
        var session = await _db.Sessions.FindAsync(id);
        if (session == null)
            return null;

        // Only a pause that is still open is added. A pause that was resumed has already been
        // counted by ResumeAsync.
        if (session.Status == "paused" && session.PausedAt != null)
        {
            var pauseDuration = (int)(DateTime.UtcNow - session.PausedAt.Value).TotalSeconds;
            session.TotalPausedSeconds += pauseDuration;
        }

        session.Status = "finished";
        session.EndedAt = DateTime.UtcNow;
        session.PausedAt = null;

        // Update all non-failed source recordings to finished
        var sourceRecordings = await _db.SourceRecordings
            .Where(sr => sr.SessionId == id && sr.Status != "failed")
            .ToListAsync();
        // Failed sources keep "failed". Every other source of the session becomes "finished",
        // including any that are already finished.
        foreach (var sr in sourceRecordings)
        {
            sr.Status = "finished";
        }

        // One save writes the session and its source changes together.
        await _db.SaveChangesAsync();

        return session;
    }

    /// <summary>
    /// This also accepts a session in any state. Unlike StopAsync, it fails only sources still
    /// marked "recording", so finished or paused sources keep their status.
    /// </summary>
    public async Task<Session?> FailAsync(int id)
    {
        var session = await _db.Sessions.FindAsync(id);
        if (session == null)
            return null;

        if (session.Status == "paused" && session.PausedAt != null)
        {
            var pauseDuration = (int)(DateTime.UtcNow - session.PausedAt.Value).TotalSeconds;
            session.TotalPausedSeconds += pauseDuration;
        }

        session.Status = "failed";
        session.EndedAt = DateTime.UtcNow;
        session.PausedAt = null;

        // Update all recording source recordings to failed
        var sourceRecordings = await _db.SourceRecordings
            .Where(sr => sr.SessionId == id && sr.Status == "recording")
            .ToListAsync();
        foreach (var sr in sourceRecordings)
        {
            sr.Status = "failed";
        }

        await _db.SaveChangesAsync();

        return session;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        // Chunks are loaded here only for their file paths.
        var session = await _db.Sessions
            .Include(s => s.Chunks)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (session == null)
            return false;

        // Delete all chunk files
        foreach (var chunk in session.Chunks)
        {
            DeleteFileIfExists(chunk.OriginalPath);
            DeleteFileIfExists(chunk.ProcessedPath);
            DeleteFileIfExists(chunk.OneFpsPath);
            DeleteFileIfExists(chunk.ThumbnailPath);
        }

        // Delete session directory
        var sessionDir = GetSessionDirectory(id);
        if (Directory.Exists(sessionDir))
        {
            try
            {
                // The recursive delete removes anything under the session directory, including
                // files no chunk path points to.
                Directory.Delete(sessionDir, true);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to delete session directory {sessionDir}: {ex.Message}");
            }
        }

        // The row is removed only after the file cleanup has been attempted.
        _db.Sessions.Remove(session);
        await _db.SaveChangesAsync();

        return true;
    }

    /// <summary>
    /// Each new source starts as "recording". Its offset is not set here;
    /// UpdateSourceRecordingOffsetAsync sets it later.
    /// </summary>
    public async Task<SourceRecording> CreateSourceRecordingAsync(
        int sessionId,
        int? deviceId,
        string sourceType,
        string sourceName,
        string basePath,
        string? config = null,
        bool isPrimary = false,
        bool isOverlay = false)
    {
        var sourceRecording = new SourceRecording
        {
            SessionId = sessionId,
            DeviceId = deviceId,
            SourceType = sourceType,
            SourceName = sourceName,
            BasePath = basePath,
            Config = config,
            Status = "recording",
            IsPrimary = isPrimary,
            IsOverlay = isOverlay
        };

        _db.SourceRecordings.Add(sourceRecording);
        await _db.SaveChangesAsync();

        return sourceRecording;
    }

    public async Task<SourceRecording?> GetSourceRecordingAsync(int id)
    {
        return await _db.SourceRecordings.FindAsync(id);
    }

    /// <summary>
    /// Returns tracked entities with their devices, for callers that modify them.
    /// GetSourceRecordingsDtoAsync gives the read-only shape.
    /// </summary>
    public async Task<List<SourceRecording>> GetSourceRecordingsAsync(int sessionId)
    {
        return await _db.SourceRecordings
            .Where(sr => sr.SessionId == sessionId)
            .Include(sr => sr.Device)
            .ToListAsync();
    }

    public async Task<List<SourceRecordingDto>> GetSourceRecordingsDtoAsync(int sessionId)
    {
        return await _db.SourceRecordings
            .Where(sr => sr.SessionId == sessionId)
            .Include(sr => sr.Device)
            .Select(sr => new SourceRecordingDto(
                sr.Id,
                sr.SessionId,
                sr.DeviceId,
                sr.SourceType,
                sr.SourceName,
                sr.BasePath,
                sr.OffsetSeconds,
                sr.Status,
                sr.Config,
                sr.CreatedAt,
                sr.IsPrimary,
                sr.IsOverlay,
                sr.Device != null ? new SourceRecordingDeviceInfo(sr.Device.Name, sr.Device.Type) : null))
            .ToListAsync();
    }

    /// <summary>
    /// An unknown id is ignored without error, and the status string is stored as given.
    /// </summary>
    public async Task UpdateSourceRecordingStatusAsync(int id, string status)
    {
        var sr = await _db.SourceRecordings.FindAsync(id);
        if (sr != null)
        {
            sr.Status = status;
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// An unknown id is ignored without error.
    /// </summary>
    public async Task UpdateSourceRecordingOffsetAsync(int id, double offsetSeconds)
    {
        var sr = await _db.SourceRecordings.FindAsync(id);
        if (sr != null)
        {
            sr.OffsetSeconds = offsetSeconds;
            await _db.SaveChangesAsync();
        }
    }

    public async Task<Session?> SetPostProcessingStatusAsync(int id, string status, string? error = null)
    {
        var session = await _db.Sessions.FindAsync(id);
        if (session == null)
            return null;

        session.PostProcessingStatus = status;

        // Passing a null error keeps any earlier error instead of clearing it.
        if (error != null)
            session.PostProcessingError = error;

        // The timestamp is set only for "completed" or "failed", so any other status leaves the
        // previous PostProcessedAt in place.
        if (status is "completed" or "failed")
            session.PostProcessedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();
        return session;
    }

    private string GetSessionDirectory(int sessionId)
    {
        return _settings.GetSessionDirectory(sessionId);
    }

    private void DeleteFileIfExists(string? path)
    {
        // Null or empty paths and files that do not exist are skipped. Delete errors are logged so
        // that DeleteAsync continues.
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to delete file {path}: {ex.Message}");
            }
        }
    }
}

/// <summary>
/// All filters are optional; Status is first so a status-only request is new SessionListRequest("paused").
/// </summary>
public record SessionListRequest(
    string? Status = null, DateTime? DateFrom = null, int? Offset = null, int? Limit = null);

/// <summary>
/// Total counts every session matching the filters, not only the Items on this page.
/// </summary>
public record SessionListResponse(List<SessionListItem> Items, int Total);

/// <summary>
/// A flat row for the session list. It has a chunk count but no profile name or source count.
/// </summary>
public class SessionListItem
{
    public int Id { get; set; }
    public int? ProfileId { get; set; }
    public string? Description { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public int TotalPausedSeconds { get; set; }
    public string Status { get; set; } = string.Empty;
    public string PostProcessingStatus { get; set; } = string.Empty;
    public int ChunkCount { get; set; }
    public int? ServerId { get; set; }
    public DateTime? UploadedAt { get; set; }
}

/// <summary>
/// Carries the profile name and the per-session output settings that CreateAsync copied from the
/// profile or defaults, plus the chunk and source counts.
/// </summary>
public class SessionDetails
{
    public int Id { get; set; }
    public int? ProfileId { get; set; }
    public string? ProfileName { get; set; }
    public string? Description { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public DateTime? PausedAt { get; set; }
    public int TotalPausedSeconds { get; set; }
    public string Status { get; set; } = string.Empty;
    public int ChunkCount { get; set; }
    public int SourceCount { get; set; }
    public int? ServerId { get; set; }
    public DateTime? UploadedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool CreateOneFpsVersion { get; set; }
    public bool Create32xSpeedup { get; set; }
    public bool CreateWaveform { get; set; }
    public bool StoreOriginal { get; set; }
    public bool CompressRecording { get; set; }
    public int ChunkDurationSeconds { get; set; }
    public bool AutoMergeOverlay { get; set; }
    public bool AutoMergeAudio { get; set; }
    public string PostProcessingStatus { get; set; } = string.Empty;
    public string? PostProcessingError { get; set; }
    public DateTime? PostProcessedAt { get; set; }
}

/// <summary>
/// A read-only shape of a source recording, built by GetSourceRecordingsDtoAsync with only the
/// device's name and type.
/// </summary>
public record SourceRecordingDto(
    int Id,
    int SessionId,
    int? DeviceId,
    string SourceType,
    string? SourceName,
    string? BasePath,
    double OffsetSeconds,
    string Status,
    string? Config,
    DateTime CreatedAt,
    bool IsPrimary,
    bool IsOverlay,
    SourceRecordingDeviceInfo? Device);

public record SourceRecordingDeviceInfo(string Name, string Type);
