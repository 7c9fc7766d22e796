using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;
using Xunit;

// The recorder's singletons, DashboardNotifier's static port and FFmpeg's CPU use are shared, so
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecorderService.Tests;

/// <summary>
/// The recorder as Program builds it: a fresh database that the program sets up and migrates
/// itself, recordings in a temp folder, FFmpeg through the ffmpeg-devices stand-in.
/// </summary>
public sealed class RecorderAppFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    public static readonly string RepoRoot = FindRepoRoot();

    public string DatabaseName { get; } = TestPg.NewDatabaseName("recorder_test");
    public string RecordingsPath { get; } = Directory.CreateTempSubdirectory("recorder-test-").FullName;

    public RecorderAppFixture()
    {
        // Program reads its settings before the host is built, so they go in as environment variables.
        Environment.SetEnvironmentVariable("Recorder__DatabaseName", DatabaseName);
        Environment.SetEnvironmentVariable("Recorder__DatabasePort", TestPg.Port.ToString());
        Environment.SetEnvironmentVariable("Recorder__RecordingsPath", RecordingsPath);
        Environment.SetEnvironmentVariable("Recorder__FfmpegPath", Path.Combine(RepoRoot, "stubs", "ffmpeg-devices"));
    }

    /// <summary>
    /// Production keeps the Dashboard link off the dev port that DashboardClientTests listens on.
    /// The framework's console logger is left out: it keeps the Console.Out of the first program
    /// instance, which deadlocks against a second instance's LogWriter in this one process.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseEnvironment("Production").ConfigureLogging(logging => logging.ClearProviders());

    public Task InitializeAsync()
    {
        _ = Server; // starts the program
        return Task.CompletedTask;
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await base.DisposeAsync();
        await TestPg.DropDatabaseAsync(DatabaseName);
        Directory.Delete(RecordingsPath, true);
    }

    /// <summary>Polls the condition every 250 ms; false once the timeout has passed without it.</summary>
    public static async Task<bool> WaitUntil(Func<Task<bool>> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                return false;
            await Task.Delay(250);
        }
        return true;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "ffmpeg-devices")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}

[CollectionDefinition("Recorder app")]
public class RecorderAppCollection : ICollectionFixture<RecorderAppFixture>;
