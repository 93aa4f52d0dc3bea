using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Realtime;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// Settings job: with "let the background service start the client" switched on, the service
/// launches the client for a queued realtime event and waits on the realtime bridge until it
/// connects, then hands the event over.
/// </summary>
public sealed class SettingsJobTests
{
    [Fact]
    public async Task ClientLaunchWait_OutlastsAClientThatHasGone_AndEndsWhenTheLaunchedClientConnects()
    {
        var bridge = new LocalRealtimeBridgeServer();
        using var service = new CancellationTokenSource();
        _ = bridge.RunAsync(service.Token);
        async Task UntilAsync(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }
        }

        // The client that was open earlier connects and then exits.
        using (var earlier = new CancellationTokenSource())
        {
            var running = new LocalRealtimeBridgeClient().RunAsync(_ => Task.CompletedTask, earlier.Token);
            await UntilAsync(() => bridge.IsClientConnected);
            Assert.True(bridge.IsClientConnected);
            earlier.Cancel();
            await running;
            await UntilAsync(() => !bridge.IsClientConnected);
        }

        Assert.False(await bridge.WaitForClientConnectionAsync(TimeSpan.FromSeconds(1), default));
        var tag = Guid.NewGuid().ToString("N");
        await bridge.PublishAsync(new RealtimeEnvelope { MessageId = tag + "-queued", Type = "submission_reviewed" }, default);
        using var launched = new CancellationTokenSource();
        var waiting = bridge.WaitForClientConnectionAsync(TimeSpan.FromSeconds(15), default);
        var received = new List<string>();
        var launchedClient = new LocalRealtimeBridgeClient();
        await launchedClient.SendStatusAsync("ready");
        var client = launchedClient.RunAsync(envelope => { lock (received) { received.Add(envelope.MessageId); } return Task.CompletedTask; }, launched.Token);
        Assert.True(await waiting);

        // An event published as the client turns ready, before the flush loop's next 500 ms poll,
        // goes after the one queued before it.
        for (var i = 0; i < 5000 && bridge.ClientState != "ready"; i++)
        {
            await Task.Delay(1);
        }

        await bridge.PublishAsync(new RealtimeEnvelope { MessageId = tag + "-new", Type = "submission_reviewed" }, default);
        await UntilAsync(() => { lock (received) { return received.Contains(tag + "-new") && received.Contains(tag + "-queued"); } });
        Assert.Equal(new[] { tag + "-queued", tag + "-new" }, received.Where(id => id.StartsWith(tag)));
        launched.Cancel();
        await client;
        service.Cancel();
    }
}
