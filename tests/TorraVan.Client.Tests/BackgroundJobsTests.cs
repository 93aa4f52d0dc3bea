/*
 * Each test first publishes a game through GamePublisher, then signs in a player whose name
 * carries the same random tag, so tests sharing the "platform" collection's server never clash
 * over names. The test then drives one background job against that server and checks files on disk
 * or on the server. _temp holds every source folder, library and settings file, and Dispose
 * deletes it. The auto-update test also changes process-wide state: the API base URL environment
 * variable and the per-user auto-update state file.
 */
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Core.Storage;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Authentication;
using TorraVan.Client.Services.AutoUpdate;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.Integrity;
using TorraVan.Client.Services.PlaySessions;
using TorraVan.Client.Services.Realtime;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// The background service's jobs against the platform server stand-in: integrity repair, realtime
/// events over the WebSocket, and the auto-update loop with the Restart Manager stand-in
/// (stubs/RestartManager) that tells it whether a game's files are in use.
/// </summary>
[Collection("platform")]
public sealed class BackgroundJobsTests : IDisposable
{
    private readonly PlatformServerFixture _server;
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// Eight hex characters from a fresh GUID, appended to user, developer and folder names.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly GamePublisher _publisher;

    /// <summary>
    /// The developer is "bgdev" plus the tag, and _publisher publishes every game and release under
    /// that developer.
    /// </summary>
    public BackgroundJobsTests(PlatformServerFixture server) => (_server, _publisher) = (server, new GamePublisher(server, "bgdev" + _tag));

    public void Dispose() => _temp.Dispose();

    /// <summary>Publishes folder "Bg{tag}" (game.exe, data\level.txt) as a new game or a new release of it.</summary>
    private Task<int> PublishAsync(string version, int? gameId = null)
    {
        // A three-byte executable; the repair is checked against this length of 3.
        _temp.WriteFile(new byte[] { 0x4D, 0x5A, 2 }, "src" + version, "Bg" + _tag, "game.exe");
        _temp.WriteFile(System.Text.Encoding.UTF8.GetBytes("level " + version), "src" + version, "Bg" + _tag, "data", "level.txt");
        // Each version gets its own "src"+version folder, so the files of one release never mix
        // with those of another; with gameId null a new game is created.
        return _publisher.PublishAsync(_temp.Combine("src" + version), "Bg" + _tag, version, "game.exe", gameId: gameId);
    }

    [Fact]
    public async Task IntegrityCheck_FindsTheChangedAndTheMissingFile_AndTheRepairRestoresThem()
    {
        var gameId = await PublishAsync("1.0.0.0");
        var player = (await _server.UserAsync("bgi" + _tag)).Api;
        var record = (await new GameInstallationService().InstallGameAsync(player, _temp.Combine("library"), await player.GetGameSummaryAsync(gameId), await player.GetReleaseInfoAsync(gameId), null)).Record;
        // Stored with a trailing separator, as a folder can be; as GameIntegrityCoordinator joins them.
        record.InstallDir += Path.DirectorySeparatorChar;
        var integrity = new GameIntegrityService();
        // The one release context is used by both verifications and by the repair.
        var context = await integrity.LoadReleaseContextAsync(player, record);
        Assert.True((await integrity.VerifyAgainstContextAsync(record, context)).IsClean);

        var level = Path.Combine(record.InstallDir, "data", "level.txt");
        // Changing one file and deleting another should yield one hash_mismatch and one missing
        // issue.
        File.WriteAllText(level, "level 9.9.9.9");
        File.Delete(record.ExecutablePath);
        var found = await integrity.VerifyAgainstContextAsync(record, context);
        // Paths are reported with backslashes on every platform, and the ordinal sort makes the
        // order fixed.
        Assert.Equal(new[] { "data\\level.txt:hash_mismatch", "game.exe:missing" }, found.Issues.Select(issue => issue.RelativePath + ":" + issue.Kind).OrderBy(text => text, StringComparer.Ordinal));

        Assert.True((await new GameIntegrityRepairService().RepairIssuesAsync(player, record, context, found)).Succeeded);
        Assert.Equal(("level 1.0.0.0", 3), (File.ReadAllText(level), File.ReadAllBytes(record.ExecutablePath).Length));
    }

    [Fact]
    public async Task RealtimeEvent_ReachesTheServiceOverTheWebSocket_AndIsGoneFromPendingOnceAcked()
    {
        var (player, auth) = await _server.UserAsync("bgp" + _tag);
        using (player)
        {
            await player.FollowDeveloperAsync(await _publisher.DeveloperAsync());
            // Completed by the event handler only after it has acknowledged a non-ping event.
            var received = new TaskCompletionSource<RealtimeEnvelope>();
            // Caps the socket loop at 60 seconds, so a hung loop cannot block the run.
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // Swaps the base URL's scheme for ws and keeps its host, port and path.
            var socketUrl = new UriBuilder(_server.BaseUrl + "/realtime/ws") { Scheme = "ws" }.Uri.ToString();
            // The first callback gives the socket URL and the player's access token; the handlers
            // after the event handler ignore what they are given.
            var running = new BackgroundServiceWebSocketClient().RunAsync(
                _ => Task.FromResult<(string, string)?>((socketUrl, auth.AccessToken)),
                (_, _) => Task.CompletedTask,
                async (envelope, token, ct) =>
                {
                    // Ping envelopes must not complete received, or the assertions would see a
                    // ping.
                    if (envelope.Type == "ping")
                    {
                        return;
                    }

                    // Acknowledges with a new client using the token handed to the handler.
                    using var api = new ApiClient(_server.BaseUrl);
                    api.SetAccessToken(token);
                    await api.AcknowledgeRealtimeEventsAsync(new[] { envelope.MessageId }, ct);
                    received.TrySetResult(envelope);
                },
                (_, _) => { },
                (_, _) => { },
                stop.Token);
            // Gives the socket time to connect before the publish fires the event.
            await Task.Delay(1500);
            var gameId = await PublishAsync("1.0.0.0");

            // WhenAny with a 30-second delay makes a missing event fail the test instead of
            // hanging it.
            Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(30_000)));
            Assert.Equal("followed_developer_game_published", received.Task.Result.Type);
            // The trailing comma makes game id 12 fail to match 123.
            Assert.Contains($"\"game_id\":{gameId},", System.Text.Json.JsonSerializer.Serialize(received.Task.Result.Payload));
            Assert.Empty(await player.GetPendingRealtimeEventsAsync());
            // Cancel and await the loop before the using block disposes the player.
            stop.Cancel();
            await running;
        }
    }

    [Fact]
    public async Task AutoUpdateLoop_InstallsANewReleaseOfAnIdleGame_WaitsWhileItsFilesAreHeld_OnlyTellsInCheckOnlyMode()
    {
        // The coordinator reaches the server at RuntimeInfo.ApiBaseUrl, as the service does.
        Environment.SetEnvironmentVariable(RuntimeInfo.ApiBaseUrlEnvironmentVariable, _server.BaseUrl);
        var gameId = await PublishAsync("1.0.0.0");
        var (player, auth) = await _server.UserAsync("bgu" + _tag);
        var library = _temp.Combine("library");
        var settingsManager = new SettingsManager(_temp.Combine("settings.json"));
        // The saved refresh token lets the coordinator sign in on its own through
        // ClientAuthSessionService.
        settingsManager.Save(new ClientSettings { RefreshToken = auth.RefreshToken, GameLibraryPath = library, AutoUpdateMode = AutoUpdateMode.AutoDownloadAndInstall });
        var notices = new List<string>();
        // The state file is per user: one from an earlier run could hold a notice already sent for this game id.
        File.Delete(AppPaths.AutoUpdateStateFilePath);
        // The notice callback locks the list because the loop calls it on another thread.
        var coordinator = new AutoUpdateCoordinator(settingsManager, new ClientAuthSessionService(settingsManager), new LibraryIndexService(), new GameInstallationService(), new GamePlaySessionTracker(),
            (type, message, _) => { lock (notices) { notices.Add(type + " " + message); } return Task.CompletedTask; }, (_, _, _, _) => { });
        using var stop = new CancellationTokenSource();
        var loop = coordinator.RunLoopAsync(stop.Token);
        // Asks for a refresh, then polls every 100 ms up to seconds*10 times (5 gives 50 polls,
        // about 5 s). It returns silently on timeout, so callers assert afterwards.
        async Task CheckAsync(Func<bool> done, int seconds = 30)
        {
            coordinator.RequestRefresh();
            for (var i = 0; i < seconds * 10 && !done(); i++)
            {
                await Task.Delay(100);
            }
        }

        // The player client is disposed after the install; from here on the coordinator uses only
        // its own session.
        var record = (await new GameInstallationService().InstallGameAsync(player, library, await player.GetGameSummaryAsync(gameId), await player.GetReleaseInfoAsync(gameId), null)).Record;
        player.Dispose();
        await PublishAsync("1.1.0.0", gameId);
        var level = Path.Combine(record.InstallDir, "data", "level.txt");
        // With the executable held open the update must wait; the 5-second check is expected to
        // end with no notice and the old level text.
        using (File.OpenRead(record.ExecutablePath))
        {
            await CheckAsync(() => notices.Count > 0, 5);
            Assert.Equal("level 1.0.0.0", File.ReadAllText(level));
        }

        await CheckAsync(() => notices.Count == 1);
        Assert.Equal("level 1.1.0.0", File.ReadAllText(level));
        Assert.Equal("1.1.0.0", new LibraryIndexService().LoadLibraryIndex(library)[gameId].Version);

        // Check-only mode, reusing the refresh token as it is saved now.
        settingsManager.Save(new ClientSettings { RefreshToken = settingsManager.Load().RefreshToken, GameLibraryPath = library, AutoUpdateMode = AutoUpdateMode.AutoCheckOnly });
        await PublishAsync("1.2.0.0", gameId);
        await CheckAsync(() => notices.Count == 2);
        await CheckAsync(() => notices.Count > 2, 5);

        // In check-only mode the installed files stay at 1.1.0.0.
        Assert.Equal("level 1.1.0.0", File.ReadAllText(level));
        // Both notices go out as the one type whose message the client and the service show as it is.
        Assert.Collection(notices,
            notice => Assert.Matches("^integrity_repair_succeeded 《.+》已自动更新到 1.1.0.0。$", notice),
            notice => Assert.Matches("^integrity_repair_succeeded 《.+》有新版本 1.2.0.0 可以更新", notice));
        // Cancel and await, so the loop ends before _temp is deleted.
        stop.Cancel();
        await loop;
    }
}
