using System.Collections.Concurrent;
using TorraVan.Client.WinForms;
using TorraVan.Client.WinForms.Application;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// Single instance: a second start hands its command to the running client over the activation
/// pipe, as Program joins the two ClientSingleInstanceManager ends.
/// </summary>
public sealed class TrayJobTests
{
    [Fact]
    public void SecondStart_ForwardsItsCommand_OverTheActivationPipe()
    {
        var received = new BlockingCollection<string>();
        using var activationCts = new CancellationTokenSource();
        using var primary = new ClientSingleInstanceManager();
        _ = primary.RunServerAsync(command => { received.Add(command); return Task.CompletedTask; }, activationCts.Token);

        using (var second = new ClientSingleInstanceManager())
        {
            Assert.True(second.SignalExistingInstanceAsync(ClientActivationCommands.BuildOpenGameDetailCommand(42), CancellationToken.None).GetAwaiter().GetResult());
        }

        Assert.True(received.TryTake(out var command, 5000));
        Assert.True(ClientActivationCommands.TryParseOpenGameDetailCommand(command, out var gameId));
        Assert.Equal(42, gameId);
        activationCts.Cancel();
    }
}
