/*
 * Covers the player's game jobs against the shared "platform" server, with names tagged per test
 * class instance. PublishAsync builds each release folder from generated data and a small game
 * compiled with mcs, then publishes it as the developer. The tests install into _temp, update,
 * cancel and resume downloads, launch and track play, and move saves to and from the cloud. Later
 * steps depend on earlier ones within each test: update needs the installed record, and restore
 * needs the uploaded save.
 */
using System.Diagnostics;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.CloudSaves;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.PlaySessions;
using TorraVan.Client.Services.Transfers;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// The game jobs against the platform server stand-in: a developer uploads a game folder, the
/// administrator approves it, and a player browses, installs, plays, updates and removes it.
/// </summary>
[Collection("platform")]
public sealed class GameJobsTests : IDisposable
{
    /// <summary>
    /// The game goes two folders up from bin\game.exe to the install root, writes data\lv\one.txt
    /// into saves\slot.txt, then sleeps 2.5 s so the play session has a measurable length.
    /// </summary>
    private const string GameSource = "using System.IO; class G { static void Main() { var root = Path.GetDirectoryName(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location)); Directory.CreateDirectory(Path.Combine(root, \"saves\")); File.WriteAllText(Path.Combine(root, \"saves\", \"slot.txt\"), File.ReadAllText(Path.Combine(root, \"data\", \"lv\", \"one.txt\"))); System.Threading.Thread.Sleep(2500); } }";
    private readonly PlatformServerFixture _server;
    private readonly TempDirectory _temp = new();
    private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// 3,000,000 generated bytes, big enough that a download reports progress before it ends.
    /// </summary>
    private readonly byte[] _world = Enumerable.Range(0, 3_000_000).Select(i => (byte)(i * 31 % 253)).ToArray();
    private readonly GamePublisher _publisher;

    public GameJobsTests(PlatformServerFixture server) => (_server, _publisher) = (server, new GamePublisher(server, "dev" + _tag));

    public void Dispose() => _temp.Dispose();

    /// <summary>Publishes folder "title" (bin\game.exe, data\lv\one.txt, data\world.bin) as a new game or a release of gameId; returns the game id.</summary>
    private Task<int> PublishAsync(string title, string version, string level, string? category = null, int? gameId = null)
    {
        // A separate source folder for each title and version keeps releases from sharing files.
        var source = _temp.Combine("src-" + title + version);
        _temp.WriteFile(_world, "src-" + title + version, title, "data", "world.bin");
        _temp.WriteFile(System.Text.Encoding.UTF8.GetBytes(level), "src-" + title + version, title, "data", "lv", "one.txt");
        Directory.CreateDirectory(Path.Combine(source, title, "bin"));
        File.WriteAllText(Path.Combine(source, "g.cs"), GameSource);
        // Compiles the game into title\bin\game.exe and waits for the compiler to exit before
        // publishing.
        Process.Start(new ProcessStartInfo("mcs", $"\"{Path.Combine(source, "g.cs")}\" -out:\"{Path.Combine(source, title, "bin", "game.exe")}\"") { UseShellExecute = false })!.WaitForExit();
        // The executable path is given with a backslash, whatever the platform.
        return _publisher.PublishAsync(source, title, version, "bin\\game.exe", category, gameId);
    }

    [Fact]
    public async Task Browse_SearchCategoryAndSortReachTheServer_DetailListsEveryRelease_FollowAndUnfollow()
    {
        var alpha = await PublishAsync("Alpha" + _tag, "1.0.0.0", "a", "Cat" + _tag);
        await PublishAsync("Alpha" + _tag, "1.1.0.0", "b", gameId: alpha);
        var beta = await PublishAsync("Beta" + _tag, "1.0.0.0", "b");
        var player = (await _server.UserAsync("p" + _tag)).Api;
        var category = (await player.GetCategoriesAsync()).Single(item => item.Name == "Cat" + _tag);

        // The category filter returns only alpha, which is the only game in that category.
        Assert.Equal(new[] { alpha }, (await player.ListGamesAsync(category.Id)).Select(game => game.Id));
        // Searching by the tag and sorting by name descending puts Beta before Alpha.
        Assert.Equal(new[] { beta, alpha }, (await player.ListGamesAsync(searchText: _tag, sort: "name", order: "desc")).Select(game => game.Id));
        Assert.Equal("1.1.0.0", (await player.GetReleaseInfoAsync(alpha)).Version);
        // Sorted locally, because only the set of releases is checked, not the server's order.
        Assert.Equal(new[] { "1.0.0.0", "1.1.0.0" }, (await player.GetGameReleaseHistoryAsync(alpha)).Select(item => item.Version).OrderBy(v => v));
        Assert.Equal(new[] { alpha, beta }, (await player.ListDeveloperGamesAsync(_publisher.DeveloperId)).Select(game => game.Id).OrderBy(id => id));
        await player.FollowDeveloperAsync(_publisher.DeveloperId);
        Assert.Equal("dev" + _tag, (await player.ListFollowedDevelopersAsync()).Single().DeveloperUsername);
        await player.UnfollowDeveloperAsync(_publisher.DeveloperId);
        Assert.Empty(await player.ListFollowedDevelopersAsync());
    }

    [Fact]
    public async Task CancelledDownload_StartedAgain_GoesOnFromTheStagedChunks()
    {
        var gameId = await PublishAsync("Cx" + _tag, "1.0.0.0", "one");
        var player = (await _server.UserAsync("p" + _tag)).Api;
        var game = await player.GetGameSummaryAsync(gameId);
        var release = await player.GetReleaseInfoAsync(gameId);
        var library = _temp.Combine("library");
        using (var controller = new TaskExecutionController())
        {
            // The progress callback cancels at the first download progress above zero, so the
            // install must throw OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new GameInstallationService().InstallGameAsync(player, library, game, release,
                (phase, percent, _) => { if (phase == "download" && percent > 0) { controller.Cancel(); } }, controller, controller.CancellationToken));
        }

        // The staged files under .torravan-staging\{gameId}-{releaseId} survive the cancel.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(library, ".torravan-staging", $"{gameId}-{release.ReleaseId}"), "*", SearchOption.AllDirectories));
        // A second install of the same release picks up the staged files and must still give the
        // full, exact data.
        var record = (await new GameInstallationService().InstallGameAsync(player, library, game, release, null)).Record;

        Assert.Equal(_world, File.ReadAllBytes(Path.Combine(record.InstallDir, "data", "world.bin")));
        // After a completed install the staging folder is empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(library, ".torravan-staging")));
    }

    [Fact]
    public async Task Install_ThenUpdateReplacesOnlyChangedFiles_ThenRemoveKeepsOnlyTheSavesAndDropsTheIndexEntry()
    {
        var gameId = await PublishAsync("Inst" + _tag, "1.0.0.0", "one");
        var player = (await _server.UserAsync("p" + _tag)).Api;
        var library = _temp.Combine("library");
        var installer = new GameInstallationService();
        var game = await player.GetGameSummaryAsync(gameId);
        var record = (await installer.InstallGameAsync(player, library, game, await player.GetReleaseInfoAsync(gameId), null)).Record;
        Assert.Equal(_world, File.ReadAllBytes(Path.Combine(record.InstallDir, "data", "world.bin")));

        await PublishAsync("Inst" + _tag, "1.1.0.0", "two", gameId: gameId);
        var world = Path.Combine(record.InstallDir, "data", "world.bin");
        // world.bin is the same in both releases; the old timestamp survives only if the update
        // leaves the file untouched.
        File.SetLastWriteTimeUtc(world, new DateTime(2020, 1, 1));
        var updated = (await installer.UpdateGameAsync(player, library, game, await player.GetReleaseInfoAsync(gameId), record, null, null)).Record;

        Assert.Equal(("1.1.0.0", "two"), (updated.Version, File.ReadAllText(Path.Combine(updated.InstallDir, "data", "lv", "one.txt"))));
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(world));

        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(updated.InstallDir, "saves")).FullName, "slot.txt"), "kept");
        // With keepSaves true, only the saves folder remains in the install folder.
        installer.RemoveInstalledGame(library, updated, keepSaves: true);
        Assert.Equal(new[] { Path.Combine(updated.InstallDir, "saves") }, Directory.GetFileSystemEntries(updated.InstallDir));
        Assert.Empty(new LibraryIndexService().LoadLibraryIndex(library));
    }

    [Fact]
    public async Task Launch_StartsTheGameUnderMono_RecordsThePlaySession_AndItsChangedSaveGoesToTheCloudAndBack()
    {
        var gameId = await PublishAsync("Play" + _tag, "1.0.0.0", "forest");
        var (player, auth) = await _server.UserAsync("p" + _tag);
        var record = (await new GameInstallationService().InstallGameAsync(player, _temp.Combine("library"), await player.GetGameSummaryAsync(gameId), await player.GetReleaseInfoAsync(gameId), null)).Record;
        var queued = new TaskCompletionSource<CloudSaveUploadTaskRequest>();
        // The callback completes queued with the cloud-save upload request the tracker hands over.
        var tracker = new GamePlaySessionTracker(null, new CloudSaveService(), TimeSpan.FromSeconds(1), request => { queued.TrySetResult(request); return Task.CompletedTask; });
        // The tracker gets its own client signed in with the same account and password.
        var trackerApi = new ApiClient(_server.BaseUrl);
        trackerApi.SetAccessToken((await trackerApi.LoginAsync("p" + _tag, "Passw0rd!", "tests")).AccessToken);

        var session = await tracker.LaunchAndTrackAsync(trackerApi, record, null, CancellationToken.None);

        Assert.NotNull(session?.SessionId);
        // Still running right after launch, since the game sleeps 2.5 s.
        Assert.True(tracker.IsGameRunning(gameId));
        Assert.Same(queued.Task, await Task.WhenAny(queued.Task, Task.Delay(30_000)));
        var request = queued.Task.Result;
        // The queued upload belongs to the session just started.
        Assert.Equal(session!.SessionId, request.PlaySessionId);
        var save = Path.Combine(record.InstallDir, "saves", "slot.txt");
        // The game copied the level text into its save.
        Assert.Equal("forest", File.ReadAllText(save));

        // The client uploads the queued save; a launch without a local save restores it from the cloud.
        var cloud = new CloudSaveService();
        // Uploads against the baseline hash carried by the queued request.
        Assert.True((await cloud.UploadAfterPlayAsync(player, request.Record, request.BaselineSaveContentHash)).Uploaded);
        // With the local saves gone, the launch check should choose to restore from the cloud.
        Directory.Delete(Path.GetDirectoryName(save)!, true);
        var decision = await cloud.PrepareBeforeLaunchAsync(player, record);
        Assert.True(decision.ShouldRestoreRemote);
        // As the client restores: its progress window, modal over the main window, is closed when the
        // restore ends, and the main window answers again.
        var restore = Task.Run(() => cloud.RestoreFromCloudAsync(player, record, decision.Remote!));
        var previous = SynchronizationContext.Current;
        bool mainWindowEnabled;
        using (var mainWindow = new System.Windows.Forms.Form())
        using (var dialog = new TorraVan.Client.WinForms.Dialogs.ProgressDialog("恢复云存档", record.Title))
        {
            mainWindow.Show();
            // Whether the restore succeeds or fails, the continuation closes the dialog on its own
            // thread through BeginInvoke.
            dialog.Shown += (_, _) => restore.ContinueWith(_ => dialog.BeginInvoke(new Action(dialog.CloseProgrammatically)));
            dialog.ShowDialog(mainWindow);
            // Read after the modal loop ends: the owner must be enabled again.
            mainWindowEnabled = mainWindow.Enabled;
        }

        // The windows set WinForms' context on this thread, which pumps no messages for the awaits below.
        SynchronizationContext.SetSynchronizationContext(previous);
        Assert.True(mainWindowEnabled);
        Assert.True((await restore).Restored);
        Assert.Equal("forest", File.ReadAllText(save));
        // A save the game still holds open cannot be backed up: the restore fails and leaves it be.
        using (new FileStream(save, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // An exclusive open file cannot be backed up, so the restore reports failure and
            // leaves the file alone.
            Assert.False((await cloud.RestoreFromCloudAsync(player, record, decision.Remote!)).Restored);
        }

        Assert.Equal("forest", File.ReadAllText(save));
        using var http = new System.Net.Http.HttpClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
        // Stats are read as raw JSON with the player's bearer token.
        var stats = System.Text.Json.Nodes.JsonNode.Parse(await http.GetStringAsync($"{_server.BaseUrl}/play-sessions/games/{gameId}/stats/me"))!;
        Assert.Equal(1, (int)stats["session_count"]!);
        // At least 2 s, since the game sleeps 2.5 s; the 20 s cap leaves room for a slow start.
        Assert.InRange((long)stats["total_play_seconds"]!, 2, 20);
    }
}
