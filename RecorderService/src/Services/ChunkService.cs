/*
 * Keeps the database records of recorded chunks in step with the media files they point to, and
 * answers the queries that drive processing and upload. A chunk is pending processing while it has
 * an original file and is neither processed nor failed. UpdateProcessingStatusAsync records each
 * file produced and can drop the original. SetServerIdAsync takes a chunk off the unuploaded list
 * once it has a server id. Deletions remove every referenced file before the row, and file errors
 * are logged rather than thrown, so database work goes on.
 */
using Microsoft.EntityFrameworkCore;
using RecorderService.Data;
using RecorderService.Data.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RecorderService.Services
{
    public class ChunkService
    {
        private readonly RecorderDbContext _db;
        private readonly Catalog.Dashboard.CatalogLogger _log;

        public ChunkService(RecorderDbContext db, Catalog.Dashboard.CatalogLogger log)
        {
            _db = db;
            _log = log;
        }

        /// <summary>
        /// Rows come grouped by source recording and in sequence order within each, e.g. recording
        /// 3's chunks 0, 1, 2 before recording 5's chunks 0, 1.
        /// </summary>
        public async Task<List<Chunk>> ListBySessionAsync(int sessionId)
        {
            return await _db.Chunks
                .Include(c => c.SourceRecording)
                .Where(c => c.SessionId == sessionId)
                .OrderBy(c => c.SourceRecordingId)
                .ThenBy(c => c.Sequence)
                .ToListAsync();
        }

        /// <summary>
        /// Yields null when no chunk has this id, as FirstOrDefaultAsync does.
        /// </summary>
        public async Task<Chunk> GetAsync(int id)
        {
            return await _db.Chunks
                .Include(c => c.SourceRecording)
                .FirstOrDefaultAsync(c => c.Id == id);
        }

        /// <summary>
        /// Setting ServerId is what removes the chunk from GetUnuploadedAsync, and the upload time
        /// is stamped in UTC in the same save. Returns null without saving when the id is unknown.
        /// </summary>
        public async Task<Chunk?> SetServerIdAsync(int id, int serverId)
        {
            var chunk = await _db.Chunks.FindAsync(id);
            if (chunk is null) return null;

            chunk.ServerId = serverId;
            chunk.UploadedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();
            return chunk;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            var chunk = await _db.Chunks.FindAsync(id);
            if (chunk is null) return false;

            // Every stored path is removed from disk before the row goes. A null, empty or missing
            // path is skipped and a failed delete is only logged, so the row is removed either
            // way.
            DeleteFileIfExists(chunk.OriginalPath);
            DeleteFileIfExists(chunk.ProcessedPath);
            DeleteFileIfExists(chunk.OneFpsPath);
            DeleteFileIfExists(chunk.ThumbnailPath);
            DeleteFileIfExists(chunk.SpeedupPath);
            DeleteFileIfExists(chunk.WaveformPath);
            DeleteFileIfExists(chunk.AudioSpeedupPath);
            DeleteFileIfExists(chunk.MergedPath);
            DeleteFileIfExists(chunk.MergedSpeedupPath);
            DeleteFileIfExists(chunk.WithAudioPath);
            DeleteFileIfExists(chunk.WithAudioSpeedupPath);

            _db.Chunks.Remove(chunk);
            await _db.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Work queue for processing, oldest recording first. Failed chunks drop out until IsFailed
        /// is cleared, and chunks whose original was deleted no longer qualify.
        /// </summary>
        public async Task<List<Chunk>> GetPendingProcessingAsync()
        {
            return await _db.Chunks
                .Include(c => c.SourceRecording)
                .Include(c => c.Session)
                .Where(c => !c.IsProcessed && !c.IsFailed && c.OriginalPath != null)
                .OrderBy(c => c.RecordedAt)
                .ToListAsync();
        }

        /// <summary>
        /// Upload does not wait for processing: any chunk that has no server id and has not failed
        /// is listed.
        /// </summary>
        public async Task<List<Chunk>> GetUnuploadedAsync()
        {
            return await _db.Chunks
                .Include(c => c.SourceRecording)
                .Where(c => c.ServerId == null && !c.IsFailed)
                .OrderBy(c => c.RecordedAt)
                .ToListAsync();
        }

        public async Task<List<Chunk>> GetBySourceRecordingAsync(int sourceRecordingId)
        {
            return await _db.Chunks
                .Where(c => c.SourceRecordingId == sourceRecordingId)
                .OrderBy(c => c.Sequence)
                .ToListAsync();
        }

        /// <summary>
        /// An Id of 0 marks a new chunk to add. For any other id this only saves changes the
        /// context already tracks.
        /// </summary>
        public async Task<Chunk> SaveAsync(Chunk chunk)
        {
            if (chunk.Id == 0)
            {
                _db.Chunks.Add(chunk);
            }
            await _db.SaveChangesAsync();

            return chunk;
        }

        /// <summary>
        /// Applies a partial update: each null field leaves the stored value alone. A path also
        /// raises its matching availability flag where one exists. Unknown ids are ignored without
        /// error.
        /// </summary>
        public async Task UpdateProcessingStatusAsync(int id, ChunkProcessingUpdate update)
        {
            var chunk = await _db.Chunks.FindAsync(id);
            if (chunk is null) return;

            if (update.ProcessedPath is not null)
            {
                chunk.ProcessedPath = update.ProcessedPath;
                chunk.IsProcessed = true;
            }
            if (update.OneFpsPath is not null)
            {
                chunk.OneFpsPath = update.OneFpsPath;
                chunk.IsOneFpsAvailable = true;
            }
            if (update.ThumbnailPath is not null)
            {
                chunk.ThumbnailPath = update.ThumbnailPath;
                chunk.IsThumbnailGenerated = true;
            }
            if (update.SpeedupPath is not null)
            {
                chunk.SpeedupPath = update.SpeedupPath;
                chunk.IsSpeedupAvailable = true;
            }
            if (update.WaveformPath is not null)
            {
                chunk.WaveformPath = update.WaveformPath;
            }
            if (update.AudioSpeedupPath is not null)
            {
                chunk.AudioSpeedupPath = update.AudioSpeedupPath;
            }
            if (update.DurationSeconds.HasValue)
            {
                chunk.DurationSeconds = update.DurationSeconds;
            }
            if (update.FileSizeBytes.HasValue)
            {
                chunk.FileSizeBytes = update.FileSizeBytes;
            }
            // FailReason is copied as given, so IsFailed=false with no reason clears an old
            // reason.
            if (update.IsFailed.HasValue)
            {
                chunk.IsFailed = update.IsFailed.Value;
                chunk.FailReason = update.FailReason;
            }
            // Removing the original file also clears its path, which keeps the chunk out of
            // GetPendingProcessingAsync.
            if (update.DeleteOriginal && chunk.OriginalPath is not null)
            {
                DeleteFileIfExists(chunk.OriginalPath);
                chunk.OriginalPath = null;
                chunk.IsOriginalAvailable = false;
            }
            // Lets a step finish a chunk without supplying a ProcessedPath.
            if (update.MarkAsProcessed)
            {
                chunk.IsProcessed = true;
            }

            // Stamped on every call, including calls that only record a failure.
            chunk.ProcessedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();
        }

        /// <summary>
        /// Catches any exception from the delete and logs it, so callers never see a failed file
        /// removal.
        /// </summary>
        private void DeleteFileIfExists(string path)
        {
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                try
                {
                    System.IO.File.Delete(path);
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to delete file {path}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// In UpdateProcessingStatusAsync, a null or false value means leave that part unchanged.
    /// </summary>
    public record ChunkProcessingUpdate(
        string? ProcessedPath = null,
        string? OneFpsPath = null,
        string? ThumbnailPath = null,
        string? SpeedupPath = null,
        string? WaveformPath = null,
        string? AudioSpeedupPath = null,
        double? DurationSeconds = null,
        long? FileSizeBytes = null,
        bool? IsFailed = null,
        string? FailReason = null,
        bool DeleteOriginal = false,
        bool MarkAsProcessed = false);
}
