/*
 * Tests the background service's local parts without a server: the named-pipe control channel
 * between AutoUpdateBackgroundServiceClient and AutoUpdateBackgroundServiceServer, keeping the
 * refresh token when the server cannot be reached, and the realtime event queue kept on disk. Each
 * test gets its own temp folder under _root and a unique pipe name, so tests cannot see each
 * other's files or pipes.
 */
using System.Text.Json;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Authentication;
using TorraVan.Client.Services.AutoUpdate;
using TorraVan.Client.Services.Realtime;
using Xunit;

namespace TorraVan.Client.Tests;

public sealed class BackgroundServiceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "tv-bg-tests-" + Guid.NewGuid().ToString("N"));

    public BackgroundServiceTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ControlPipe_AnswersPingTrackAndShutdown_ThenStopsListening()
    {
        // A new pipe name per test, so a server left running by another test never answers.
        var pipeName = "TorraVan.Tests." + Guid.NewGuid().ToString("N");
        using var serviceLifetime = new CancellationTokenSource();
        var commands = new List<string>();
        // Records each call as "command|payload" under a lock, since calls may come on different
        // threads.
        var server = new AutoUpdateBackgroundServiceServer((command, payload, _) =>
        {
            lock (commands)
            {
                commands.Add(command + "|" + payload);
            }

            if (command == "shutdown")
            {
                // The cancel is delayed rather than immediate, so the shutdown reply still reaches
                // the client before the server stops.
                serviceLifetime.CancelAfter(200);
            }

            return Task.FromResult(new AutoUpdateBackgroundServiceResponse { Success = true });
        }, pipeName);
        var running = server.RunAsync(serviceLifetime.Token);
        var client = new AutoUpdateBackgroundServiceClient(pipeName);

        var ping = await client.PingAsync();
        var track = await client.TrackGamePlaySessionAsync(new TrackGamePlaySessionRequest { Record = new InstalledGameRecord { GameId = 3, Title = "游戏" } });
        var shutdown = await client.RequestShutdownAsync();

        Assert.True(ping.Success && track.Success && shutdown.Success);
        // Splits at the first '|' only, so any '|' inside the JSON payload stays in it.
        var trackPayload = commands.Single(item => item.StartsWith("track_game_play_session|")).Split(new[] { '|' }, 2)[1];
        Assert.Equal(3, JsonSerializer.Deserialize<TrackGamePlaySessionRequest>(trackPayload)!.Record!.GameId);

        // The server loop must end by itself once the lifetime is cancelled; a ping after that
        // times out.
        await running.WaitAsync(TimeSpan.FromSeconds(10));
        await Assert.ThrowsAsync<TimeoutException>(() => client.PingAsync());
    }

    [Fact]
    public async Task ControlPipe_TurnsHandlerExceptionIntoFailedResponse()
    {
        var pipeName = "TorraVan.Tests." + Guid.NewGuid().ToString("N");
        using var lifetime = new CancellationTokenSource();
        // The handler throws, so the reply must carry Success false and the exception's message.
        var server = new AutoUpdateBackgroundServiceServer((_, _, _) => throw new InvalidOperationException("处理失败"), pipeName);
        var running = server.RunAsync(lifetime.Token);

        var response = await new AutoUpdateBackgroundServiceClient(pipeName).PingAsync();

        Assert.Equal((false, "处理失败"), (response.Success, response.Message));
        lifetime.Cancel();
        await running.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task RefreshSession_KeepsTokenWhenServerIsUnreachable()
    {
        var settingsManager = new SettingsManager(Path.Combine(_root, "settings.json"));
        settingsManager.Save(new ClientSettings { RefreshToken = "refresh-1" });
        // Nothing listens on port 1, so the refresh fails at the connection.
        using var api = new ApiClient("http://127.0.0.1:1/api/v1");

        var result = await new ClientAuthSessionService(settingsManager).RefreshSessionAsync(api, "windows-winforms");

        // A network failure neither counts as success nor invalidates the session, so the saved
        // token stays.
        Assert.Equal((false, false, "refresh-1"), (result.Success, result.Invalidated, settingsManager.Load().RefreshToken));
    }

    [Fact]
    public void PendingEventStore_PersistsInOrder_DedupesAndRemovesIdempotently()
    {
        var eventsPath = Path.Combine(_root, "events.json");
        var writer = new PendingClientRealtimeEventStore(eventsPath);
        writer.Enqueue(new RealtimeEnvelope { MessageId = "a", Type = "submission_reviewed", Payload = new ClientNotificationEvent { Title = "平台", Message = "投稿已通过" } });
        writer.Enqueue(new RealtimeEnvelope { MessageId = "b", Type = "game_release_published" });
        // A duplicate MessageId is dropped, and the first "a" keeps its place ahead of "b".
        writer.Enqueue(new RealtimeEnvelope { MessageId = "a", Type = "submission_reviewed" });

        // A second instance (the other process) sees the same queue, payload intact.
        var reader = new PendingClientRealtimeEventStore(eventsPath);
        var loaded = reader.Load();
        Assert.Equal(new[] { "a", "b" }, loaded.Select(item => item.MessageId));
        Assert.Equal("投稿已通过", JsonSerializer.Deserialize<ClientNotificationEvent>(JsonSerializer.Serialize(loaded[0].Payload))!.Message);
        reader.Remove("a");
        // Removing an id that is already gone does nothing and does not throw.
        reader.Remove("a");
        // The writer reads the file again and sees the reader's removal.
        Assert.Equal(new[] { "b" }, writer.Load().Select(item => item.MessageId));
    }
}
