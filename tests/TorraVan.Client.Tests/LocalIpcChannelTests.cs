/*
 * Runs two handshakes over a named pipe between LocalIpcSecureChannel peers. In the first, client
 * and server read the same key file, and one message must reach each side. In the second, the
 * client reads a different key file; the server's first receive must then yield null and the
 * client's handshake task must fault. A fresh GUID in the pipe name keeps runs from colliding.
 */
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Security;
using Xunit;

namespace TorraVan.Client.Tests;

public sealed class LocalIpcChannelTests
{
    [Fact]
    public async Task SharedKeyPeers_ExchangeMessagesBothWays_AndAForeignKeyIsRefused()
    {
        using var temp = new TempDirectory();
        var pipeName = "tv-test-" + Guid.NewGuid().ToString("N");
        var serverChannel = new LocalIpcSecureChannel(temp.Combine("ipc.key"));

        async Task<(LocalIpcSecureSession Server, Task<LocalIpcSecureSession> Client, IDisposable Pipe)> ConnectAsync(string clientKey)
        {
            var pipe = serverChannel.CreateServer(pipeName);
            // The server starts waiting before the client connects. The client handshake is left
            // running rather than awaited, so it can proceed while the server's handshake is
            // awaited below.
            var waiting = pipe.WaitForConnectionAsync();
            var client = await new LocalIpcSecureChannel(clientKey).ConnectClientAsync(pipeName, 5000, default);
            await waiting;
            // A client that rejects the server closes its pipe, as the bridge client does.
            var clientSession = new LocalIpcSecureChannel(clientKey).AuthenticateClientAsync(pipeName, client, default)
                .ContinueWith(task => { if (task.IsFaulted) client.Dispose(); return task; }).Unwrap();
            // The server's session comes back even for a refused client, so the refusal is checked
            // later through its receive and the client task.
            return (await serverChannel.AuthenticateServerAsync(pipeName, pipe, default), clientSession, pipe);
        }

        var (server, clientTask, pipe) = await ConnectAsync(temp.Combine("ipc.key"));
        using (pipe)
        {
            var client = await clientTask;
            await client.SendClientToServerAsync(new ClientBridgeMessage { Kind = "status", State = "ready" }, default);
            await server.SendServerToClientAsync(new ClientBridgeMessage { Kind = "event", MessageId = "m1", Event = new RealtimeEnvelope { MessageId = "m1", Type = "ping" } }, default);

            Assert.Equal("ready", (await server.ReceiveFromClientAsync<ClientBridgeMessage>(default))!.State);
            Assert.Equal("ping", (await client.ReceiveFromServerAsync<ClientBridgeMessage>(default))!.Event!.Type);
        }

        temp.WriteFile(new byte[32], "foreign.key");
        (server, clientTask, pipe) = await ConnectAsync(temp.Combine("foreign.key"));
        using (pipe)
        {
            Assert.Null(await server.ReceiveFromClientAsync<ClientBridgeMessage>(default));
            await Assert.ThrowsAnyAsync<Exception>(() => clientTask);
        }
    }
}
