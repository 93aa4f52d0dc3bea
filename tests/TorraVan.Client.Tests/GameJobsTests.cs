using System.Diagnostics;
using TorraVan.Client.Core.Models;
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
    private const string GameSource = "using System.IO; class G { static void Main() { var root = Path.GetDirectoryName(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location)); Directory.CreateDirectory(Path.Combine(root, \"saves\")); File.WriteAllText(Path.Combine(root, \"saves\", \"slot.txt\"), File.ReadAllText(Path.Combine(root, \"data\", \"lv\", \"one.txt\"))); System.Threading.Thread.Sleep(2500); } }";
    private readonly PlatformServerFixture _server;
    private readonly TempDirectory _temp = new();
    private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly byte[] _world = Enumerable.Range(0, 3_000_000).Select(i => (byte)(i * 31 % 253)).ToArray();
    private readonly GamePublisher _publisher;

    public GameJobsTests(PlatformServerFixture server) => (_server, _publisher) = (server, new GamePublisher(server, "dev" + _tag));

    public void Dispose() => _temp.Dispose();

    /// <summary>Publishes folder "title" (bin\game.exe, data\lv\one.txt, data\world.bin) as a new game or a release of gameId; returns the game id.</summary>
    private Task<int> PublishAsync(string title, string version, string level, string? category = null, int? gameId = null)
    {
        var source = _temp.Combine("src-" + title + version);
        _temp.WriteFile(_world, "src-" + title + version, title, "data", "world.bin");
        _temp.WriteFile(System.Text.Encoding.UTF8.GetBytes(level), "src-" + title + version, title, "data", "lv", "one.txt");
        Directory.CreateDirectory(Path.Combine(source, title, "bin"));
        File.WriteAllText(Path.Combine(source, "g.cs"), GameSource);
        Process.Start(new ProcessStartInfo("mcs", $"\"{Path.Combine(source, "g.cs")}\" -out:\"{Path.Combine(source, title, "bin", "game.exe")}\"") { UseShellExecute = false })!.WaitForExit();
        return _publisher.PublishAsync(source, title, version, "bin\\game.exe", category, gameId);
    }

    [Fact]
    public async Task Browse_FiltersBySearchCategoryAndSort_AndAnEmptyResultIsAnEmptyList()
    {
        var alpha = await PublishAsync("Alpha" + _tag, "1.0.0.0", "a", "Cat" + _tag);
        var beta = await PublishAsync("Beta" + _tag, "1.0.0.0", "b");
        var player = (await _server.UserAsync("p" + _tag)).Api;
        var category = (await player.GetCategoriesAsync()).Single(item => item.Name == "Cat" + _tag);

        Assert.Equal(new[] { alpha }, (await player.ListGamesAsync(category.Id)).Select(game => game.Id));
        Assert.Equal(new[] { beta, alpha }, (await player.ListGamesAsync(searchText: _tag, sort: "name", order: "desc")).Select(game => game.Id));
        Assert.Equal(new[] { alpha, beta }, (await player.ListGamesAsync(searchText: _tag, sort: "name", order: "asc")).Select(game => game.Id));
        Assert.Empty(await player.ListGamesAsync(category.Id, searchText: "Beta" + _tag));
    }

    [Fact]
    public async Task Detail_HistoryListsEveryRelease_DeveloperGames_FollowAndUnfollow()
    {
        var gameId = await PublishAsync("Hist" + _tag, "1.0.0.0", "a");
        await PublishAsync("Hist" + _tag, "1.1.0.0", "b", gameId: gameId);
        var player = (await _server.UserAsync("p" + _tag)).Api;

        Assert.Equal("1.1.0.0", (await player.GetReleaseInfoAsync(gameId)).Version);
        Assert.Equal(new[] { "1.0.0.0", "1.1.0.0" }, (await player.GetGameReleaseHistoryAsync(gameId)).Select(item => item.Version).OrderBy(v => v));
        Assert.Equal(new[] { gameId }, (await player.ListDeveloperGamesAsync(_publisher.DeveloperId)).Select(game => game.Id));
        await player.FollowDeveloperAsync(_publisher.DeveloperId);
        Assert.Equal("dev" + _tag, (await player.ListFollowedDevelopersAsync()).Single().DeveloperUsername);
        await player.UnfollowDeveloperAsync(_publisher.DeveloperId);
        Assert.Empty(await player.ListFollowedDevelopersAsync());
    }

    [Fact]
    public async Task CancelledDownload_StartedAgain_FetchesOnlyTheChunksNotYetStaged()
    {
        using var content = new ContentServer();
        using var api = new ApiClient(content.Server.BaseUrl);
        _temp.WriteFile(_world, "cs", "Demo", "data", "world.bin");
        _temp.WriteFile(new byte[] { 0x4D, 0x5A }, "cs", "Demo", "Demo.exe");
        new SevenZipService().CreateArchive(_temp.Combine("cs.7z"), _temp.Combine("cs"), new[] { "Demo" });
        var manifest = System.Text.Json.JsonSerializer.Deserialize<PackageManifest>(await new ChunkedContentUploadService().UploadPackageContentAsync(api, _temp.Combine("cs.7z")))!;
        content.ReleaseManifestSha256 = content.Manifests.Keys.Single();
        var release = new ReleaseInfo { GameId = ContentServer.GameId, ReleaseId = ContentServer.ReleaseId, Title = "Demo", Version = "1.0.0.0", EntryExecutable = "Demo.exe", PackageManifestSha256 = content.ReleaseManifestSha256 };
        var game = new GameSummary { Id = ContentServer.GameId, Title = "Demo" };
        var library = _temp.Combine("library");
        int ChunkGets() => content.Server.Log.Count(line => line.StartsWith("GET /api/v1/games/content-chunks/"));
        using (var controller = new TaskExecutionController())
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new GameInstallationService().InstallGameAsync(api, library, game, release,
                (_, _, _) => { if (ChunkGets() == 2) { controller.Cancel(); } }, controller, controller.CancellationToken));
        }

        Assert.Equal(2, ChunkGets());
        var record = (await new GameInstallationService().InstallGameAsync(api, library, game, release, null)).Record;

        Assert.Equal(manifest.Files.Sum(file => file.Chunks.Count), ChunkGets());
        Assert.Equal(_world, File.ReadAllBytes(Path.Combine(record.InstallDir, "data", "world.bin")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(library, ".torravan-staging")));
    }

    [Fact]
    public async Task Install_ThenUpdateReplacesOnlyChangedFiles_ThenRemoveDeletesGameAndIndexEntry()
    {
        var gameId = await PublishAsync("Inst" + _tag, "1.0.0.0", "one");
        var player = (await _server.UserAsync("p" + _tag)).Api;
        var library = _temp.Combine("library");
        var installer = new GameInstallationService();
        var game = await player.GetGameSummaryAsync(gameId);
        var record = (await installer.InstallGameAsync(player, library, game, await player.GetReleaseInfoAsync(gameId), null)).Record;
        Assert.Equal(_world, File.ReadAllBytes(Path.Combine(record.InstallDir, "data", "world.bin")));

        await PublishAsync("Inst" + _tag, "1.1.0.0", "two", gameId: gameId);
        var check = (await player.GetGameReleaseChecksAsync(new[] { new GameReleaseCheckRequestItem { GameId = gameId, InstalledReleaseId = record.ReleaseId } })).Single();
        Assert.True(check.UpdateAvailable);
        var world = Path.Combine(record.InstallDir, "data", "world.bin");
        File.SetLastWriteTimeUtc(world, new DateTime(2020, 1, 1));
        var updated = (await installer.UpdateGameAsync(player, library, game, await player.GetReleaseInfoAsync(gameId), record, null, null)).Record;

        Assert.Equal(("1.1.0.0", "two"), (updated.Version, File.ReadAllText(Path.Combine(updated.InstallDir, "data", "lv", "one.txt"))));
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(world));

        installer.RemoveInstalledGame(library, updated, keepSaves: false);
        Assert.False(Directory.Exists(updated.InstallDir));
        Assert.Empty(new LibraryIndexService().LoadLibraryIndex(library));
    }

    [Fact]
    public async Task Launch_StartsTheGameUnderMono_RecordsThePlaySession_AndQueuesTheChangedSave()
    {
        var gameId = await PublishAsync("Play" + _tag, "1.0.0.0", "forest");
        var (player, auth) = await _server.UserAsync("p" + _tag);
        var record = (await new GameInstallationService().InstallGameAsync(player, _temp.Combine("library"), await player.GetGameSummaryAsync(gameId), await player.GetReleaseInfoAsync(gameId), null)).Record;
        var queued = new TaskCompletionSource<CloudSaveUploadTaskRequest>();
        var tracker = new GamePlaySessionTracker(null, new CloudSaveService(), TimeSpan.FromSeconds(1), request => { queued.TrySetResult(request); return Task.CompletedTask; });
        var trackerApi = new ApiClient(_server.BaseUrl);
        trackerApi.SetAccessToken((await trackerApi.LoginAsync("p" + _tag, "Passw0rd!", "tests")).AccessToken);

        var session = await tracker.LaunchAndTrackAsync(trackerApi, record, null, CancellationToken.None);

        Assert.NotNull(session?.SessionId);
        Assert.True(tracker.IsGameRunning(gameId));
        Assert.Same(queued.Task, await Task.WhenAny(queued.Task, Task.Delay(30_000)));
        Assert.Equal(session!.SessionId, queued.Task.Result.PlaySessionId);
        Assert.Equal("forest", File.ReadAllText(Path.Combine(record.InstallDir, "saves", "slot.txt")));
        using var http = new System.Net.Http.HttpClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
        var stats = System.Text.Json.Nodes.JsonNode.Parse(await http.GetStringAsync($"{_server.BaseUrl}/play-sessions/games/{gameId}/stats/me"))!;
        Assert.Equal(1, (int)stats["session_count"]!);
        Assert.InRange((long)stats["total_play_seconds"]!, 2, 20);
    }
}
