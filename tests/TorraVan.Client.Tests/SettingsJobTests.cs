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
        using var launched = new CancellationTokenSource();
        var waiting = bridge.WaitForClientConnectionAsync(TimeSpan.FromSeconds(15), default);
        var client = new LocalRealtimeBridgeClient().RunAsync(_ => Task.CompletedTask, launched.Token);
        Assert.True(await waiting);
        launched.Cancel();
        await client;
        service.Cancel();
    }
}
