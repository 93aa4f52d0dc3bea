using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Authentication;
using TorraVan.Client.Services.AutoUpdate;
using TorraVan.Client.Services.CloudSaves;
using TorraVan.Client.Services.Realtime;
using Xunit;

namespace TorraVan.Client.Tests;

public sealed class BackgroundServiceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "tv-bg-tests-" + Guid.NewGuid().ToString("N"));

    public BackgroundServiceTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ControlPipe_AnswersPingStateTrackAndShutdown_ThenStopsListening()
    {
        var pipeName = "TorraVan.Tests." + Guid.NewGuid().ToString("N");
        using var serviceLifetime = new CancellationTokenSource();
        var commands = new List<string>();
        var server = new AutoUpdateBackgroundServiceServer((command, payload, _) =>
        {
            lock (commands)
            {
                commands.Add(command + "|" + payload);
            }

            if (command == "shutdown")
            {
                serviceLifetime.CancelAfter(200);
            }

            return Task.FromResult(new AutoUpdateBackgroundServiceResponse { Success = true, Message = "ok:" + command, State = new { IsRunning = true } });
        }, pipeName);
        var running = server.RunAsync(serviceLifetime.Token);
        var client = new AutoUpdateBackgroundServiceClient(pipeName);

        var ping = await client.PingAsync();
        var track = await client.TrackGamePlaySessionAsync(new TrackGamePlaySessionRequest { Record = new InstalledGameRecord { GameId = 3, Title = "游戏" } });
        var shutdown = await client.RequestShutdownAsync();

        Assert.Equal((true, "ok:ping"), (ping.Success, ping.Message));
        Assert.True(((JsonElement)ping.State!).GetProperty("IsRunning").GetBoolean());
        Assert.True(shutdown.Success);
        var trackPayload = commands.Single(item => item.StartsWith("track_game_play_session|")).Split(new[] { '|' }, 2)[1];
        Assert.Equal(3, JsonSerializer.Deserialize<TrackGamePlaySessionRequest>(trackPayload)!.Record!.GameId);
        Assert.True(track.Success);

        await running.WaitAsync(TimeSpan.FromSeconds(10));
        await Assert.ThrowsAsync<TimeoutException>(() => client.PingAsync());
    }

    [Fact]
    public async Task ControlPipe_TurnsHandlerExceptionIntoFailedResponse()
    {
        var pipeName = "TorraVan.Tests." + Guid.NewGuid().ToString("N");
        using var lifetime = new CancellationTokenSource();
        var server = new AutoUpdateBackgroundServiceServer((_, _, _) => throw new InvalidOperationException("处理失败"), pipeName);
        var running = server.RunAsync(lifetime.Token);

        var response = await new AutoUpdateBackgroundServiceClient(pipeName).PingAsync();

        Assert.Equal((false, "处理失败"), (response.Success, response.Message));
        lifetime.Cancel();
        await running.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task RefreshSession_SavesRotatedToken_AndInvalidatesOnlyWhenServerRefuses()
    {
        var refused = false;
        var sentTokens = new List<string>();
        using var server = new LocalHttpServer(async context =>
        {
            var body = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(LocalHttpServer.ReadBody(context.Request)))!;
            sentTokens.Add((string)body["refresh_token"]!);
            Assert.Equal("windows-background-service", (string)body["client_name"]!);
            await (refused
                ? LocalHttpServer.JsonAsync(context.Response, new { detail = "刷新令牌无效" }, 401)
                : LocalHttpServer.JsonAsync(context.Response, new { access_token = "access-2", refresh_token = "refresh-2", user = new { id = 9, username = "玩家" } }));
        });
        var settingsManager = new SettingsManager(Path.Combine(_root, "settings.json"));
        var auth = new ClientAuthSessionService(settingsManager);
        using var api = new ApiClient(server.BaseUrl);

        var missing = await auth.RefreshSessionAsync(api, "windows-background-service");
        Assert.Equal((ClientSessionRefreshStatus.Missing, false, false), (missing.Status, missing.Success, missing.Invalidated));
        Assert.Empty(sentTokens);

        settingsManager.Save(new ClientSettings { RefreshToken = "refresh-1", LastUsername = "玩家", AllowBackgroundServiceToLaunchClient = true });
        var ok = await auth.RefreshSessionAsync(api, "windows-background-service");
        Assert.Equal((true, "access-2", 9), (ok.Success, api.AccessToken, ok.Payload!.User.Id));
        Assert.Equal(("refresh-2", "refresh-2", true), (ok.Settings.RefreshToken, settingsManager.Load().RefreshToken, settingsManager.Load().AllowBackgroundServiceToLaunchClient));

        // Saving other settings with PreserveExisting keeps the stored token.
        settingsManager.Save(new ClientSettings { LastUsername = "新名字", RefreshToken = "stale" }, RefreshTokenSaveMode.PreserveExisting);
        Assert.Equal(("新名字", "refresh-2"), (settingsManager.Load().LastUsername, settingsManager.Load().RefreshToken));

        refused = true;
        var invalidated = await auth.RefreshSessionAsync(api, "windows-background-service");
        Assert.Equal((true, false, "刷新令牌无效"), (invalidated.Invalidated, invalidated.Success, invalidated.ErrorMessage));
        Assert.Equal((string.Empty, "新名字"), (settingsManager.Load().RefreshToken, settingsManager.Load().LastUsername));
        Assert.Equal(new[] { "refresh-1", "refresh-2" }, sentTokens);
    }

    [Fact]
    public async Task RefreshSession_KeepsTokenWhenServerIsUnreachable()
    {
        var settingsManager = new SettingsManager(Path.Combine(_root, "settings.json"));
        settingsManager.Save(new ClientSettings { RefreshToken = "refresh-1" });
        using var server = new LocalHttpServer(context => LocalHttpServer.JsonAsync(context.Response, new { detail = "维护中" }, 503));
        using var api = new ApiClient(server.BaseUrl);

        var result = await new ClientAuthSessionService(settingsManager).RefreshSessionAsync(api, "windows-winforms");

        Assert.Equal((false, false, "维护中", "refresh-1"), (result.Success, result.Invalidated, result.ErrorMessage, settingsManager.Load().RefreshToken));
    }

    [Fact]
    public void PendingStores_PersistInOrder_DedupeAndRemoveIdempotently()
    {
        var eventsPath = Path.Combine(_root, "events.json");
        var writer = new PendingClientRealtimeEventStore(eventsPath);
        writer.Enqueue(new RealtimeEnvelope { MessageId = "a", Type = "submission_reviewed", Payload = new ClientNotificationEvent { Title = "平台", Message = "投稿已通过" } });
        writer.Enqueue(new RealtimeEnvelope { MessageId = "b", Type = "game_release_published" });
        writer.Enqueue(new RealtimeEnvelope { MessageId = "a", Type = "submission_reviewed" });

        // A second instance (the other process) sees the same queue, payload intact.
        var reader = new PendingClientRealtimeEventStore(eventsPath);
        var loaded = reader.Load();
        Assert.Equal(new[] { "a", "b" }, loaded.Select(item => item.MessageId));
        Assert.Equal("投稿已通过", JsonSerializer.Deserialize<ClientNotificationEvent>(JsonSerializer.Serialize(loaded[0].Payload))!.Message);
        reader.Remove("a");
        reader.Remove("a");
        Assert.Equal(new[] { "b" }, writer.Load().Select(item => item.MessageId));

        var tasks = new PendingCloudSaveTaskStore(Path.Combine(_root, "tasks.json"));
        tasks.Enqueue(new CloudSaveUploadTaskRequest { TaskId = "t1", Record = new InstalledGameRecord { GameId = 4, Title = "游戏" }, BaselineSaveContentHash = "h0" });
        var task = new PendingCloudSaveTaskStore(Path.Combine(_root, "tasks.json")).Load().Single();
        Assert.Equal(("t1", 4, "h0"), (task.TaskId, task.Record.GameId, task.BaselineSaveContentHash));
        tasks.Remove("t1");
        tasks.Remove("t1");
        Assert.Empty(tasks.Load());
    }
}
