using System.Text.Json;
using Catalog.Dashboard;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using RecorderService.Data;
using RecorderService.Data.Entities;
using RecorderService.Services;
using Xunit;

namespace RecorderService.Tests;

/// <summary>
/// One empty database brought up through the real EF migrations, shared by the class, plus a
/// scratch recordings folder.
/// </summary>
public sealed class MigratedRecorderDb : IAsyncLifetime
{
    /// <summary>
    /// Each fixture instance creates its own database under this name and drops it at the end.
    /// </summary>
    private readonly string _name = TestPg.NewDatabaseName("services_test");

    public string RecordingsPath { get; } = Directory.CreateTempSubdirectory("recorder-services-").FullName;

    /// <summary>
    /// Every call opens a new context on the same database, and the caller disposes it.
    /// </summary>
    public RecorderDbContext NewContext() =>
        new(new DbContextOptionsBuilder<RecorderDbContext>()
            .UseNpgsql(TestPg.AdminConnectionString(_name)).Options);

    public async Task InitializeAsync()
    {
        await TestPg.CreateDatabaseAsync(_name);
        await using var db = NewContext();
        // The schema is built by applying the migrations, so the migrations themselves are under
        // test.
        await db.Database.MigrateAsync();
    }

    public async Task DisposeAsync()
    {
        await TestPg.DropDatabaseAsync(_name);
        // Everything the tests wrote under the recordings folder goes with it.
        Directory.Delete(RecordingsPath, recursive: true);
    }
}

public class DataServicesTests : IClassFixture<MigratedRecorderDb>
{
    private readonly MigratedRecorderDb _fx;
    private readonly RecorderSettings _settings;
    private static readonly CatalogLogger Log = new("test");

    public DataServicesTests(MigratedRecorderDb fx)
    {
        _fx = fx;
        // Session directories land in the fixture's temporary folder, which is deleted at the end.
        _settings = new RecorderSettings { RecordingsPath = fx.RecordingsPath };
    }

    // Each step gets its own context, so nothing tracked from an earlier step hides what was saved.
    private async Task<T> With<T>(Func<RecorderDbContext, Task<T>> step)
    {
        await using var db = _fx.NewContext();
        return await step(db);
    }

    /// <summary>
    /// This is the same as With, for steps that return nothing.
    /// </summary>
    private async Task Do(Func<RecorderDbContext, Task> step)
    {
        await using var db = _fx.NewContext();
        await step(db);
    }

    private SessionService Sessions(RecorderDbContext db) => new(db, _settings, Log);

    /// <summary>
    /// ExecuteUpdateAsync writes straight to the database and bypasses the services; the tests use
    /// it to backdate timestamps.
    /// </summary>
    private Task<int> SetSessionAsync(int id, Action<UpdateSettersBuilder<Session>> set) =>
        With(db => db.Sessions.Where(s => s.Id == id).ExecuteUpdateAsync(set));

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task Migrate_AppliesBothMigrationsToAnEmptyDatabase()
    {
        var applied = await With(db => db.Database.GetAppliedMigrationsAsync());
        var pending = await With(db => db.Database.GetPendingMigrationsAsync());

        // Both the list and its order are exact, so a new migration must be added here.
        Assert.Equal(
            new[] { "20260127070058_InitialSchema", "20260127113608_AddPostProcessingStatus" },
            applied.ToArray());
        Assert.Empty(pending);
    }

    [Fact]
    public async Task Devices_CreateUpsertByTypeAndDeviceId_AndSyncFromDiscovery()
    {
        // The fourth argument creates the camera disabled; the checks below show that the upsert
        // keeps that.
        var cam = await With(db => new DeviceService(db).CreateAsync(new("camera", "dev-1", "Cam", false)));

        // A match by (Type, DeviceId) overwrites only the fields given.
        var upserted = await With(db => new DeviceService(db).CreateOrUpdateAsync(new("camera", "dev-1", "Cam 2")));
        // The same DeviceId with another type is a separate device.
        var mic = await With(db => new DeviceService(db).CreateOrUpdateAsync(new("audio", "dev-1", "Mic")));
        var stored = await With(db => new DeviceService(db).GetAsync(cam.Id));
        Assert.Equal(cam.Id, upserted.Id);
        Assert.Equal("Cam 2", stored!.Name);
        Assert.False(stored.IsEnabled);
        Assert.NotEqual(cam.Id, mic.Id);
        Assert.Equal(2, await With(db => db.Devices.CountAsync(d => d.DeviceId == "dev-1")));

        var synced = await With(db => new DeviceService(db).SyncFromDiscoveryAsync(new()
        {
            new("camera", "dev-1", "Cam renamed"),
            new("monitor", "mon-1", "Screen"),
            new("monitor", "mon-1", "Screen"),
        }));
        var all = await With(db => db.Devices.Where(d => d.DeviceId == "dev-1" || d.DeviceId == "mon-1").ToListAsync());

        // Three entries are returned for three inputs, yet only one monitor row exists, so the
        // duplicate does not add a second row.
        Assert.Equal(3, synced.Count);
        Assert.Equal(3, all.Count);
        var renamed = all.Single(d => d.Id == cam.Id);
        Assert.Equal("Cam renamed", renamed.Name);
        // A rename from discovery leaves IsEnabled untouched.
        Assert.False(renamed.IsEnabled);
        // A device missing from the discovery list is kept.
        Assert.Equal("Mic", all.Single(d => d.Id == mic.Id).Name);
        // A device first seen by discovery is created enabled.
        Assert.True(all.Single(d => d.Type == "monitor").IsEnabled);
    }

    [Fact]
    public async Task Profiles_OnlyTheLatestDefaultStaysDefault()
    {
        var a = await With(db => new ProfileService(db).CreateAsync(new("Default A", IsDefault: true)));
        var b = await With(db => new ProfileService(db).CreateAsync(new("Default B", IsDefault: true)));

        // Creating a second default clears the first.
        Assert.False((await With(db => db.Profiles.FindAsync(a.Id).AsTask()))!.IsDefault);
        Assert.Equal(b.Id, (await With(db => new ProfileService(db).GetDefaultAsync()))!.Id);

        // Updating with IsDefault true also moves the default, leaving exactly one.
        await With(db => new ProfileService(db).UpdateAsync(a.Id, new(Name: "Default A2", IsDefault: true)));
        var defaults = await With(db => db.Profiles.Where(p => p.IsDefault).ToListAsync());
        Assert.Equal("Default A2", Assert.Single(defaults).Name);

        await With(db => new ProfileService(db).UpdateAsync(a.Id, new(IsDefault: false)));
        // With no default profile left, GetDefaultAsync gives null rather than falling back to
        // another profile.
        Assert.Null(await With(db => new ProfileService(db).GetDefaultAsync()));
    }

    [Fact]
    public async Task ProfileDevices_JsonConfigUpsertUpdateRemove_AndProfileDeleteDetachesSessions()
    {
        var profile = await With(db => new ProfileService(db).CreateAsync(new("With devices")));
        var device = await With(db => new DeviceService(db).CreateAsync(new("camera", "pd-cam", "Cam")));
        // This reads the stored JSON column directly, so the check sees what was saved. The
        // interpolated ids become SQL parameters.
        Task<string?> Fps() => With(db => db.Database
            .SqlQuery<string?>($"SELECT config->>'fps' AS \"Value\" FROM profiledevice WHERE profileid = {profile.Id} AND deviceid = {device.Id}")
            .SingleOrDefaultAsync());

        Assert.True(await With(db => new ProfileService(db).AddDeviceAsync(profile.Id, device.Id, Json("{\"fps\":30}"))));
        Assert.Equal("30", await Fps());
        // Adding the same device again replaces its config instead of adding a second row.
        Assert.True(await With(db => new ProfileService(db).AddDeviceAsync(profile.Id, device.Id, Json("{\"fps\":60}"))));
        Assert.Equal("60", await Fps());
        Assert.Equal(1, await With(db => db.ProfileDevices.CountAsync(pd => pd.ProfileId == profile.Id)));
        // A null config clears the stored one.
        Assert.True(await With(db => new ProfileService(db).AddDeviceAsync(profile.Id, device.Id, null)));
        Assert.Null((await With(db => db.ProfileDevices.SingleAsync(pd => pd.ProfileId == profile.Id))).Config);

        Assert.True(await With(db => new ProfileService(db).UpdateDeviceConfigAsync(profile.Id, device.Id, Json("{\"fps\":15}"))));
        Assert.Equal("15", await Fps());
        var loaded = await With(db => new ProfileService(db).GetAsync(profile.Id));
        Assert.Equal("Cam", Assert.Single(loaded!.ProfileDevices).Device!.Name);

        Assert.True(await With(db => new ProfileService(db).RemoveDeviceAsync(profile.Id, device.Id)));
        Assert.False(await With(db => db.ProfileDevices.AnyAsync(pd => pd.ProfileId == profile.Id)));

        var session = await With(db => Sessions(db).CreateAsync(profile.Id));
        Assert.True(await With(db => new ProfileService(db).DeleteAsync(profile.Id)));
        // Deleting the profile keeps its sessions and sets their ProfileId to null.
        Assert.Null((await With(db => db.Sessions.FindAsync(session.Id).AsTask()))!.ProfileId);
    }

    [Fact]
    public async Task Sessions_CreateFromProfile_PauseResumeStopAccounting_AndFail()
    {
        var profile = await With(db => new ProfileService(db).CreateAsync(new("Session flags",
            ProcessWhileRecording: true, CreateOneFpsVersion: false, StoreOriginal: false,
            CompressRecording: true, ChunkDurationSeconds: 60, AutoMergeAudio: false)));
        var s = await With(db => Sessions(db).CreateAsync(profile.Id, "from profile"));
        var plain = await With(db => Sessions(db).CreateAsync(null));

        // The profile's flags are copied into the session when it is created.
        Assert.Equal(("recording", true, false, false, true, 60, false),
            (s.Status, s.ProcessWhileRecording, s.CreateOneFpsVersion, s.StoreOriginal, s.CompressRecording, s.ChunkDurationSeconds, s.AutoMergeAudio));
        // Without a profile the session gets these defaults, including 300-second chunks.
        Assert.Equal((false, true, true, false, 300, true),
            (plain.ProcessWhileRecording, plain.CreateOneFpsVersion, plain.StoreOriginal, plain.CompressRecording, plain.ChunkDurationSeconds, plain.AutoMergeAudio));

        var live = await With(db => Sessions(db).CreateSourceRecordingAsync(s.Id, null, "monitor", "Screen", "/tmp/x"));
        var dead = await With(db => Sessions(db).CreateSourceRecordingAsync(s.Id, null, "camera", "Cam", "/tmp/y"));
        await Do(db => Sessions(db).UpdateSourceRecordingStatusAsync(dead.Id, "failed"));

        Assert.Equal("paused", (await With(db => Sessions(db).PauseAsync(s.Id)))!.Status);
        // Pausing a session that is already paused gives null.
        Assert.Null(await With(db => Sessions(db).PauseAsync(s.Id)));
        // Backdating PausedAt by 90 seconds stands for a 90-second pause; the range allows for
        // time spent between steps.
        await SetSessionAsync(s.Id, u => u.SetProperty(x => x.PausedAt, DateTime.UtcNow.AddSeconds(-90)));
        var resumed = await With(db => Sessions(db).ResumeAsync(s.Id));
        Assert.Equal("recording", resumed!.Status);
        Assert.InRange(resumed.TotalPausedSeconds, 90, 92);

        // A stop while paused adds the open pause too.
        await With(db => Sessions(db).PauseAsync(s.Id));
        await SetSessionAsync(s.Id, u => u.SetProperty(x => x.PausedAt, DateTime.UtcNow.AddSeconds(-30)));
        await With(db => Sessions(db).StopAsync(s.Id));
        var stopped = await With(db => db.Sessions.Include(x => x.SourceRecordings).SingleAsync(x => x.Id == s.Id));
        Assert.Equal("finished", stopped.Status);
        Assert.NotNull(stopped.EndedAt);
        Assert.Null(stopped.PausedAt);
        // This is 90 seconds from the earlier pause plus 30 from the open one, giving 120, with up
        // to 3 seconds of slack.
        Assert.InRange(stopped.TotalPausedSeconds, 120, 123);
        Assert.Equal("finished", stopped.SourceRecordings.Single(sr => sr.Id == live.Id).Status);
        // A source that has already failed keeps its status when the session stops.
        Assert.Equal("failed", stopped.SourceRecordings.Single(sr => sr.Id == dead.Id).Status);
        // A finished session can no longer be paused.
        Assert.Null(await With(db => Sessions(db).PauseAsync(s.Id)));

        var source = await With(db => Sessions(db).CreateSourceRecordingAsync(plain.Id, null, "audio", "Mic", "/tmp/z"));
        // Failing a session also fails its source recordings.
        await With(db => Sessions(db).FailAsync(plain.Id));
        Assert.Equal("failed", (await With(db => db.Sessions.FindAsync(plain.Id).AsTask()))!.Status);
        Assert.Equal("failed", (await With(db => db.SourceRecordings.FindAsync(source.Id).AsTask()))!.Status);
    }

    [Fact]
    public async Task Sessions_ListFiltersByStatusAndDate_AndPages()
    {
        // Sessions far in the future, so those of other tests fall outside the date filter.
        var ids = new List<int>();
        foreach (var day in new[] { 1, 2, 3 })
        {
            var s = await With(db => Sessions(db).CreateAsync(null, $"day {day}"));
            // Each session starts at 08:00 on one of three consecutive far-future days.
            var started = new DateTime(2100, 1, day, 8, 0, 0, DateTimeKind.Utc);
            await SetSessionAsync(s.Id, u => u.SetProperty(x => x.StartedAt, started));
            ids.Add(s.Id);
        }
        // Only the day-2 session is finished.
        await With(db => Sessions(db).StopAsync(ids[1]));

        // Only the date part counts: 15:00 on day 2 still takes the session started at 08:00.
        var fromDay2 = await With(db => Sessions(db).ListAsync(new(DateFrom: new DateTime(2100, 1, 2, 15, 0, 0))));
        // Results come newest first.
        Assert.Equal(new[] { ids[2], ids[1] }, fromDay2.Items.Select(i => i.Id));

        // Status and date filters combine, leaving only the day-2 session.
        var finished = await With(db => Sessions(db).ListAsync(new("finished", new DateTime(2100, 1, 1))));
        Assert.Equal(ids[1], Assert.Single(finished.Items).Id);

        // Offset 1 and Limit 1 over newest-first day 3, day 2, day 1 give day 2, while Total still
        // counts all three matches.
        var page = await With(db => Sessions(db).ListAsync(new(DateFrom: new DateTime(2100, 1, 1), Offset: 1, Limit: 1)));
        Assert.Equal(ids[1], Assert.Single(page.Items).Id);
        Assert.Equal(3, page.Total);
    }

    /// <summary>
    /// IsOriginalAvailable follows whether an original path is given, and RecordedAt advances one
    /// minute per sequence number.
    /// </summary>
    private async Task<Chunk> AddChunkAsync(int sessionId, int sourceId, int sequence, string? original, string? processed = null) =>
        await With(db => new ChunkService(db, Log).SaveAsync(new Chunk
        {
            SessionId = sessionId, SourceRecordingId = sourceId, Sequence = sequence,
            OriginalPath = original, ProcessedPath = processed, IsOriginalAvailable = original != null,
            RecordedAt = DateTime.UtcNow.AddMinutes(sequence),
        }));

    private static string NewFile(string dir, string name)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        // The content does not matter; the tests only check whether the file exists.
        File.WriteAllText(path, "ts");
        return path;
    }

    [Fact]
    public async Task Sessions_DetailsCounts_AndDeleteRemovesFilesFolderAndRows()
    {
        var profile = await With(db => new ProfileService(db).CreateAsync(new("Details")));
        var s = await With(db => Sessions(db).CreateAsync(profile.Id));
        var dir = _settings.GetSessionDirectory(s.Id);
        var source = await With(db => Sessions(db).CreateSourceRecordingAsync(s.Id, null, "monitor", "Screen", dir));
        var original = NewFile(dir, "monitor_0001.ts");
        // This processed file lies outside the session folder, so its deletion shows that files
        // are removed by their stored paths too.
        var outside = NewFile(Path.Combine(_fx.RecordingsPath, "elsewhere"), $"s{s.Id}_processed.mp4");
        await AddChunkAsync(s.Id, source.Id, 1, original, outside);
        await AddChunkAsync(s.Id, source.Id, 2, NewFile(dir, "monitor_0002.ts"));

        var details = await With(db => Sessions(db).GetDetailsAsync(s.Id));
        // This means two chunks, one source, and the name of the linked profile.
        Assert.Equal((2, 1, "Details"), (details!.ChunkCount, details.SourceCount, details.ProfileName));

        Assert.True(await With(db => Sessions(db).DeleteAsync(s.Id)));
        Assert.False(File.Exists(outside));
        Assert.False(Directory.Exists(dir));
        Assert.False(await With(db => db.Sessions.AnyAsync(x => x.Id == s.Id)));
        Assert.False(await With(db => db.Chunks.AnyAsync(c => c.SessionId == s.Id)));
        Assert.False(await With(db => db.SourceRecordings.AnyAsync(sr => sr.SessionId == s.Id)));
    }

    [Fact]
    public async Task Chunks_ProcessingUpdates_DeleteOriginal_Fail_AndUploadState()
    {
        var s = await With(db => Sessions(db).CreateAsync(null));
        var dir = _settings.GetSessionDirectory(s.Id);
        var source = await With(db => Sessions(db).CreateSourceRecordingAsync(s.Id, null, "monitor", "Screen", dir));
        var original = NewFile(dir, "c_0001.ts");
        var kept = await AddChunkAsync(s.Id, source.Id, 1, original);
        var failed = await AddChunkAsync(s.Id, source.Id, 2, NewFile(dir, "c_0002.ts"));
        var uploaded = await AddChunkAsync(s.Id, source.Id, 3, NewFile(dir, "c_0003.ts"));

        // DeleteOriginal removes the file and clears both OriginalPath and IsOriginalAvailable.
        await Do(db => new ChunkService(db, Log).UpdateProcessingStatusAsync(kept.Id, new(DeleteOriginal: true)));
        await Do(db => new ChunkService(db, Log).UpdateProcessingStatusAsync(failed.Id, new(IsFailed: true, FailReason: "bad input")));
        await With(db => new ChunkService(db, Log).SetServerIdAsync(uploaded.Id, 77));

        var keptRow = await With(db => db.Chunks.FindAsync(kept.Id).AsTask());
        Assert.False(File.Exists(original));
        Assert.Null(keptRow!.OriginalPath);
        Assert.False(keptRow.IsOriginalAvailable);
        Assert.Equal("bad input", (await With(db => db.Chunks.FindAsync(failed.Id).AsTask()))!.FailReason);

        // The shared database also holds other tests' chunks, hence the intersections. Only the
        // untouched chunk is still pending. The failed chunk and the chunk with a server id are
        // not counted as unuploaded.
        var pending = (await With(db => new ChunkService(db, Log).GetPendingProcessingAsync())).Select(c => c.Id).ToList();
        var unuploaded = (await With(db => new ChunkService(db, Log).GetUnuploadedAsync())).Select(c => c.Id).ToList();
        Assert.Equal(new[] { uploaded.Id }, pending.Intersect(new[] { kept.Id, failed.Id, uploaded.Id }));
        Assert.Equal(new[] { kept.Id }, unuploaded.Intersect(new[] { kept.Id, failed.Id, uploaded.Id }));
    }
}
