/*
 * Drives the running recorder through its RecordingManager and scoped services, then checks the
 * database rows against the files on disk. Each test builds its own profile with uniquely named
 * devices, so rows left by earlier tests in the shared app never match its queries. Recording
 * tests start the manager, wait on the chunk rows or files it writes, and stop it again in a
 * finally block, because the manager is a single instance that every test uses. The chunk
 * processor test skips capture and instead writes chunk files and rows itself before calling the
 * processor and the session post-processor.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RecorderService.Data;
using RecorderService.Data.Entities;
using RecorderService.Recording;
using RecorderService.Services;
using Xunit;

namespace RecorderService.Tests;

/// <summary>
/// Recording as the program runs it: real FFmpeg processes on the X display and the stand-in
/// devices, chunk files, the chunk processor and session post-processing.
/// </summary>
[Collection("Recorder app")]
public class RecordingPipelineTests
{
    /// <summary>
    /// An X display named in DISPLAY is used when it is set and not empty; otherwise the display is
    /// ":99".
    /// </summary>
    private static readonly string Display =
        Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } d ? d : ":99";
    /// <summary>
    /// The longest wait for chunks to appear while recording.
    /// </summary>
    private static readonly TimeSpan Recording = TimeSpan.FromSeconds(60);

    private readonly RecorderAppFixture _app;
    private readonly RecordingManager _rm;

    public RecordingPipelineTests(RecorderAppFixture app)
    {
        _app = app;
        _rm = app.Services.GetRequiredService<RecordingManager>();
    }

    /// <summary>
    /// A primary monitor source at 640x480 and 10 fps, so the capture stays small.
    /// </summary>
    private static (string Type, string DeviceId, object Config) Monitor(string display) =>
        ("monitor", display, new { isPrimary = true, width = 640, height = 480, fps = 10 });

    /// <summary>
    /// An audio source on the "default" device. It is not primary, so the monitor stays the primary
    /// source in the tests that use both.
    /// </summary>
    private static readonly (string Type, string DeviceId, object Config) Audio = ("audio", "default", new { isPrimary = false });

    /// <summary>Devices are upserted by (type, device id), each time under a new name.</summary>
    private async Task<int> CreateProfileAsync(ProfileCreateRequest request, params (string Type, string DeviceId, object Config)[] devices)
    {
        using var scope = _app.Services.CreateScope();
        var profiles = scope.ServiceProvider.GetRequiredService<ProfileService>();
        var deviceService = scope.ServiceProvider.GetRequiredService<DeviceService>();
        // The `with` copy keeps the caller's compression and storage flags but gives each profile
        // a unique name and 2 s chunks. Two chunks per source then need about 4 s of recording,
        // well inside the 60 s waits.
        var profile = await profiles.CreateAsync(request with { Name = $"pipeline-{Guid.NewGuid():N}", ChunkDurationSeconds = 2 });
        foreach (var (type, deviceId, config) in devices)
        {
            // The same (type, device id) pair across tests reaches one device row. Each profile
            // links it with its own config, and the assert fails the test if the link is refused.
            var device = await deviceService.CreateOrUpdateAsync(
                new DeviceCreateRequest(type, deviceId, $"{type}-{Guid.NewGuid():N}", IsEnabled: true));
            Assert.True(await profiles.AddDeviceAsync(profile.Id, device.Id, config));
        }
        return profile.Id;
    }

    /// <summary>
    /// The scope is created and disposed on every call, so each poll in a wait loop runs its own
    /// query against the database.
    /// </summary>
    private async Task<T> Db<T>(Func<RecorderDbContext, Task<T>> query)
    {
        using var scope = _app.Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<RecorderDbContext>());
    }

    private Task<Session> SessionAsync(int id) => Db(db => db.Sessions.AsNoTracking().SingleAsync(s => s.Id == id));

    /// <summary>
    /// Chunks are included so the tests can count the rows of each source and read their sequences
    /// and paths.
    /// </summary>
    private Task<List<SourceRecording>> SourcesAsync(int sessionId) =>
        Db(db => db.SourceRecordings.AsNoTracking().Include(sr => sr.Chunks).Where(sr => sr.SessionId == sessionId).ToListAsync());

    /// <summary>The numbered chunk files of a source on disk, not the files derived from them.</summary>
    private static List<string> ChunkFiles(SourceRecording sr)
    {
        // For a base path ending in "camera_X.ts" the name is "camera_X". That matches
        // "camera_X_0000.ts" but not "camera_X.ts" or "camera_X_0000_compressed.ts". Regex.Escape
        // keeps dots or other symbols in a device id literal.
        var name = Path.GetFileNameWithoutExtension(sr.BasePath!);
        return Directory.GetFiles(Path.GetDirectoryName(sr.BasePath!)!)
            .Where(f => Regex.IsMatch(Path.GetFileName(f), $@"^{Regex.Escape(name)}_\d{{4}}\.ts$"))
            .Order().ToList();
    }

    /// <summary>A test must not leave a session running for the next one.</summary>
    private async Task StopIfActiveAsync()
    {
        // A null CurrentSessionId means the manager is idle, so there is nothing to stop.
        if (_rm.CurrentSessionId != null)
            await _rm.StopRecording();
    }

    [Fact]
    public async Task PauseResumeStop_ContinuesNumbering_ThenPostProcessingMergesAudioIntoPrimary()
    {
        // Originals are kept and left uncompressed, so every chunk row's OriginalPath stays on
        // disk and can be compared with the numbered files.
        var profileId = await CreateProfileAsync(new ProfileCreateRequest("", CompressRecording: false, StoreOriginal: true),
            Monitor(Display), Audio);
        var sessionId = (await _rm.StartRecording(new RecordingStartRequest(profileId))).SessionId;
        try
        {
            // Every source must reach two chunk rows within 60 s before the test pauses.
            Assert.True(await RecorderAppFixture.WaitUntil(async () => (await SourcesAsync(sessionId)).All(sr => sr.Chunks.Count >= 2), Recording),
                "each source saves two chunks while recording");
            // The total row count before pausing. It proves that pausing saves more rows.
            var rowsBefore = (await SourcesAsync(sessionId)).Sum(sr => sr.Chunks.Count);

            await _rm.PauseRecording();
            Assert.Equal("paused", (await SessionAsync(sessionId)).Status);
            var paused = await SourcesAsync(sessionId);
            Assert.True(paused.Sum(sr => sr.Chunks.Count) > rowsBefore, "pause saves the pending chunks");
            foreach (var sr in paused)
                Assert.Equal(ChunkFiles(sr), sr.Chunks.Select(c => c.OriginalPath!).Order());
            // The highest sequence per source before the pause. It is used after stop to check
            // that numbering goes on from there.
            var lastBeforePause = paused.ToDictionary(sr => sr.Id, sr => sr.Chunks.Max(c => c.Sequence));

            await _rm.ResumeRecording();
            // This polls the disk only. It compares each source's files with the row count saved
            // at pause, so it turns true once every source has written a file past those rows.
            Assert.True(await RecorderAppFixture.WaitUntil(() => Task.FromResult(paused.All(sr => ChunkFiles(sr).Count > sr.Chunks.Count)), Recording),
                "each source writes a chunk after resume");

            await _rm.StopRecording();
            Assert.Equal("finished", (await SessionAsync(sessionId)).Status);
            foreach (var sr in await SourcesAsync(sessionId))
            {
                var sequences = sr.Chunks.Select(c => c.Sequence).Order().ToList();
                // With five chunks the sequences must read 0,1,2,3,4; lists such as 0,1,2,4 or
                // 0,1,1,2 fail.
                Assert.Equal(Enumerable.Range(0, sequences.Count), sequences); // no gap, no duplicate
                // If the last sequence before the pause was 3, the chunk recorded after resume
                // must be 4.
                Assert.Contains(lastBeforePause[sr.Id] + 1, sequences);
                Assert.All(sr.Chunks, c => Assert.True(File.Exists(c.OriginalPath), c.OriginalPath));
            }

            // Post-processing runs after stop and gets up to 120 s.
            Assert.True(await RecorderAppFixture.WaitUntil(async () => (await SessionAsync(sessionId)).PostProcessingStatus == "completed", TimeSpan.FromSeconds(120)),
                "post-processing completes");
            Assert.Null((await SessionAsync(sessionId)).PostProcessingError);
            var sources = await SourcesAsync(sessionId);
            var primary = sources.Single(sr => sr.IsPrimary);
            Assert.Equal("monitor", primary.SourceType);
            var audioSequences = sources.Single(sr => sr.SourceType == "audio").Chunks.Select(c => c.Sequence).ToHashSet();
            Assert.All(primary.Chunks, c =>
            {
                Assert.True(c.IsProcessed && !c.IsFailed, $"chunk {c.Sequence}: {c.FailReason}");
                foreach (var path in new[] { c.ThumbnailPath, c.OneFpsPath, c.SpeedupPath, c.OriginalPath })
                    Assert.True(File.Exists(path), $"chunk {c.Sequence}: {path}");
                // A primary chunk has a readable "_audio.ts" file exactly when the audio source
                // has a chunk of the same sequence. If audio has 0–4 and the monitor has 0–5,
                // chunk 5 must have none.
                Assert.Equal(audioSequences.Contains(c.Sequence), c.WithAudioPath?.EndsWith("_audio.ts") == true && File.Exists(c.WithAudioPath));
            });
        }
        finally
        {
            // This runs even when an assert fails, so a session is never left recording for the
            // next test.
            await StopIfActiveAsync();
        }
    }

    [Fact]
    public async Task ChunkProcessor_CompressesAndDropsOriginal_TakesOneFrameChunk_MarksBrokenChunkFailed_ThenMergesEachChunk()
    {
        // Compression is on and originals are dropped, and there are no devices: the chunks below
        // are written by hand.
        var profileId = await CreateProfileAsync(new ProfileCreateRequest("", CompressRecording: true, StoreOriginal: false));
        using var scope = _app.Services.CreateScope();
        var sessions = scope.ServiceProvider.GetRequiredService<SessionService>();
        var chunks = scope.ServiceProvider.GetRequiredService<ChunkService>();
        // The session is created and stopped through SessionService alone, so the recording
        // manager starts no capture for it.
        var session = await sessions.CreateAsync(profileId);
        await sessions.StopAsync(session.Id);

        // The session directory is created here because the chunk files are written into it before
        // any row exists.
        var dir = Directory.CreateDirectory(_app.Services.GetRequiredService<RecorderSettings>().GetSessionDirectory(session.Id)).FullName;
        // Each base path gives the chunk names of its source, e.g. "camera_X.ts" gives
        // "camera_X_0000.ts".
        var source = await sessions.CreateSourceRecordingAsync(session.Id, null, "camera", "X", Path.Combine(dir, "camera_X.ts"), isPrimary: true);
        var overlay = await sessions.CreateSourceRecordingAsync(session.Id, null, "camera", "Y", Path.Combine(dir, "camera_Y.ts"), isOverlay: true);
        var audio = await sessions.CreateSourceRecordingAsync(session.Id, null, "audio", "Z", Path.Combine(dir, "audio_Z.ts"));
        var goodPath = Path.Combine(dir, "camera_X_0000.ts");
        var oneFramePath = Path.Combine(dir, "camera_X_0001.ts");
        var brokenPath = Path.Combine(dir, "camera_X_0002.ts");
        // This uses the ffmpeg found on PATH, not the configured FFmpeg path. The good chunk is 2
        // s of test pattern at 5 fps with a sine audio track; the other chunk holds a single video
        // frame and no audio.
        foreach (var (path, input) in new[] { (goodPath, "-f lavfi -i sine -t 2 -c:a aac"), (oneFramePath, "-frames:v 1") })
        {
            using var ffmpeg = Process.Start("ffmpeg",
                $"-hide_banner -nostdin -loglevel error -f lavfi -i testsrc2=size=320x240:rate=5 {input} -c:v libx264 -f mpegts \"{path}\"");
            await ffmpeg.WaitForExitAsync();
            Assert.Equal(0, ffmpeg.ExitCode);
        }
        // A 64 KiB file of random bytes for the broken chunk. The fixed seed writes the same bytes
        // on every run.
        var garbage = new byte[64 * 1024];
        new Random(7).NextBytes(garbage);
        await File.WriteAllBytesAsync(brokenPath, garbage);

        // Overlay and audio chunks are copies, all made before any chunk row can be processed. Audio
        // chunks are saved as processed, as the recording manager saves them.
        var rows = new List<(SourceRecording Source, int Sequence, string Path, bool IsProcessed)>
        {
            (source, 0, goodPath, false), (source, 1, oneFramePath, false), (source, 2, brokenPath, false)
        };
        // Only sequences 0 and 1 get partners. The overlay copies the matching primary chunk and
        // audio always copies the good one, so broken sequence 2 has neither.
        foreach (var (sequence, path) in new[] { (0, goodPath), (1, oneFramePath) })
        {
            rows.Add((overlay, sequence, Path.Combine(dir, $"camera_Y_{sequence:D4}.ts"), false));
            // rows[^1] is the row just added, so the copy lands at its path.
            File.Copy(path, rows[^1].Path);
            rows.Add((audio, sequence, Path.Combine(dir, $"audio_Z_{sequence:D4}.ts"), true));
            File.Copy(goodPath, rows[^1].Path);
        }
        // Rows are saved in list order, so the first three are primary sequences 0, 1 and 2.
        var saved = new List<Chunk>();
        foreach (var row in rows)
            saved.Add(await chunks.SaveAsync(new Chunk
            {
                SessionId = session.Id, SourceRecordingId = row.Source.Id, Sequence = row.Sequence,
                OriginalPath = row.Path, IsOriginalAvailable = true, IsProcessed = row.IsProcessed, RecordedAt = DateTime.UtcNow
            }));
        var (good, oneFrame, broken) = (saved[0], saved[1], saved[2]);
        // Only the good chunk is triggered; the wait below also expects the one-frame and broken
        // chunks to reach a final state.
        _app.Services.GetRequiredService<ChunkProcessor>().TriggerProcessing(good.Id);

        Task<Chunk> Load(int id) => Db(db => db.Chunks.AsNoTracking().SingleAsync(c => c.Id == id));
        // The one-frame chunk may end either processed or failed here. Its result is asserted
        // afterwards, so a failure shows its FailReason instead of ending in a timeout.
        Assert.True(await RecorderAppFixture.WaitUntil(async () => (await Load(oneFrame.Id)) is { IsProcessed: true } or { IsFailed: true } && (await Load(broken.Id)).IsFailed, TimeSpan.FromSeconds(60)),
            "the chunks are processed and the broken one fails");

        var done = await Load(good.Id);
        Assert.False(done.IsFailed);
        Assert.EndsWith("_compressed.ts", done.ProcessedPath);
        // The 2 s source must come out between 1.5 and 2.5 s; a missing duration counts as 0 and
        // fails.
        Assert.InRange(done.DurationSeconds ?? 0, 1.5, 2.5);
        Assert.True(done.FileSizeBytes > 0);
        foreach (var path in new[] { done.ProcessedPath, done.WaveformPath, done.AudioSpeedupPath })
            Assert.True(File.Exists(path), path);
        // With StoreOriginal off, the row drops its original path and flag, and the file itself is
        // deleted.
        Assert.Null(done.OriginalPath);
        Assert.False(done.IsOriginalAvailable);
        Assert.False(File.Exists(goodPath));

        var single = await Load(oneFrame.Id);
        Assert.True(single.IsProcessed && !single.IsFailed, single.FailReason);
        Assert.True(File.Exists(single.ThumbnailPath), single.ThumbnailPath);
        // Even a single frame must yield a non-empty one-fps file.
        Assert.True(new FileInfo(single.OneFpsPath!).Length > 0, single.OneFpsPath);

        var failed = await Load(broken.Id);
        Assert.False(failed.IsProcessed);
        Assert.False(string.IsNullOrWhiteSpace(failed.FailReason));

        // With the originals gone, each merged chunk still gets outputs of its own, which the chunk
        // watcher would not take for chunks.
        await _app.Services.GetRequiredService<SessionPostProcessor>().ProcessSessionAsync(session.Id);
        // Broken sequence 2 is left out; only the two chunks that were processed are checked.
        var merged = await Db(db => db.Chunks.AsNoTracking().Where(c => c.SourceRecordingId == source.Id && c.Sequence < 2).ToListAsync());
        foreach (var outputs in new[] { merged.Select(c => c.MergedPath), merged.Select(c => c.WithAudioPath) })
        {
            var paths = outputs.ToList();
            // Each of the two chunks gets its own merged file and its own with-audio file, never a
            // shared one.
            Assert.Equal(2, paths.Distinct().Count());
            // A null path fails through File.Exists. A name ending like "camera_X_0001.ts" fails
            // the regex.
            Assert.All(paths, p => Assert.True(File.Exists(p) && !Regex.IsMatch(p!, @"\d{4}\.\w+$"), p));
        }
    }

    [Fact]
    public async Task StartRecording_SourceThatCannotStart_DeletesSessionAndLeavesManagerIdle()
    {
        // The test expects a monitor on display ":77" to fail to start.
        var badProfile = await CreateProfileAsync(new ProfileCreateRequest(""), Monitor(":77"));
        try
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => _rm.StartRecording(new RecordingStartRequest(badProfile)));
            // No session row may remain for the profile whose start failed.
            Assert.False(await Db(db => db.Sessions.AnyAsync(s => s.ProfileId == badProfile)), "the failed session is deleted");
            Assert.Null(_rm.CurrentSessionId);

            // A later start with an audio-only profile shows the failed start left the manager
            // able to record again.
            var goodProfile = await CreateProfileAsync(new ProfileCreateRequest(""), Audio);
            var started = await _rm.StartRecording(new RecordingStartRequest(goodProfile));
            Assert.Equal(started.SessionId, _rm.CurrentSessionId);
        }
        finally
        {
            await StopIfActiveAsync();
        }
    }

    [Fact]
    public async Task SourceFailure_SessionGoesOnWithTheOthers_AndFailsWhenNoneIsLeft()
    {
        var profileId = await CreateProfileAsync(new ProfileCreateRequest(""), Monitor(Display), Audio);
        var sessionId = (await _rm.StartRecording(new RecordingStartRequest(profileId))).SessionId;
        try
        {
            // A snapshot of the running captures; each entry carries its process and its source.
            var active = _rm.GetActiveRecordings().Values.ToList();
            var audio = active.Single(r => r.Source.SourceType == "audio");
            var monitor = active.Single(r => r.Source.SourceType == "monitor");

            // Kill(true) ends the whole process tree, so no child of the capture keeps writing.
            audio.Process.Kill(true);
            Assert.True(await RecorderAppFixture.WaitUntil(async () => (await SourcesAsync(sessionId)).Single(sr => sr.Id == audio.SourceRecordingId).Status == "failed",
                TimeSpan.FromSeconds(15)), "the killed source is marked failed");
            // With one source left the session keeps recording, and the status reports exactly the
            // killed source as failed.
            Assert.Equal("recording", (await SessionAsync(sessionId)).Status);
            Assert.False(monitor.Process.HasExited);
            var status = await _rm.GetStatusAsync();
            Assert.True(status.IsRecording);
            Assert.Equal(audio.Source.Name, Assert.Single(status.FailedSources).SourceName);

            monitor.Process.Kill(true);
            // Once the last source dies, within 15 s the manager must go idle and the session must
            // be marked failed.
            Assert.True(await RecorderAppFixture.WaitUntil(async () => _rm.CurrentSessionId == null && (await SessionAsync(sessionId)).Status == "failed",
                TimeSpan.FromSeconds(15)), "the session fails once no source is left");
        }
        finally
        {
            await StopIfActiveAsync();
        }
    }
}
