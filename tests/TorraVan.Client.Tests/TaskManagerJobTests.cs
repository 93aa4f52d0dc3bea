/*
 * Publishes a game with a 4.5 MB data file, logs a player in and installs the game, with a
 * TaskExecutionController supplying both pause control and the cancellation token. The progress
 * callback pauses on the first download report above zero. The test then expects two quiet seconds
 * with no further report and no completion. After resuming, the install must finish within a
 * minute and the installed file must equal the source bytes.
 */
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.Transfers;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// The task manager's pause and resume of a download from the platform stand-in, through the
/// TaskExecutionController and token the client hands to the install service.
/// </summary>
[Collection("platform")]
public sealed class TaskManagerJobTests : IDisposable
{
    private readonly PlatformServerFixture _server;
    private readonly TempDirectory _temp = new();
    private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);

    public TaskManagerJobTests(PlatformServerFixture server) => _server = server;

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task Download_PausedAfterTheFirstChunkFetchesNothingMore_ResumedInstallsTheWholeGame()
    {
        var title = "Tm" + _tag;
        var world = new byte[4_500_000];
        // The fixed seed gives the same content on every run.
        new Random(7).NextBytes(world);
        _temp.WriteFile(world, "src", title, "data", "world.bin");
        _temp.WriteFile(new byte[] { 0x4D, 0x5A }, "src", title, "bin", "game.exe");
        var gameId = await new GamePublisher(_server, "tmdev" + _tag).PublishAsync(_temp.Combine("src"), title, "1.0.0.0", "bin\\game.exe");
        var player = (await _server.UserAsync("tm" + _tag)).Api;
        using var controller = new TaskExecutionController();
        var downloadReports = 0;

        var install = new GameInstallationService().InstallGameAsync(player, _temp.Combine("library"), await player.GetGameSummaryAsync(gameId), await player.GetReleaseInfoAsync(gameId),
            (phase, percent, _) =>
            {
                // Interlocked.Increment lets exactly one report trigger the pause, even if
                // callbacks arrive on different threads.
                if (phase == "download" && percent > 0 && Interlocked.Increment(ref downloadReports) == 1)
                {
                    controller.Pause();
                }
            },
            controller, controller.CancellationToken);
        // The loop also stops if the install ends early, so it cannot hang; the assertions below
        // then fail.
        while (Volatile.Read(ref downloadReports) == 0 && !install.IsCompleted)
        {
            await Task.Delay(50);
        }

        await Task.Delay(2000);
        Assert.True(controller.IsPaused);
        Assert.False(install.IsCompleted);
        Assert.Equal(1, Volatile.Read(ref downloadReports));

        controller.Resume();
        // WhenAny returns the install task only if it ends before the 60 s delay, so a stuck
        // install fails here instead of hanging.
        Assert.Same(install, await Task.WhenAny(install, Task.Delay(60_000)));
        var record = install.Result.Record;
        Assert.True(downloadReports > 1);
        Assert.Equal(world, File.ReadAllBytes(Path.Combine(record.InstallDir, "data", "world.bin")));
    }
}
