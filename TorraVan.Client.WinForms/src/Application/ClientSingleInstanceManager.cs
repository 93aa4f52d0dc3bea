/*
 * Keeps one client running per session with a named mutex, and passes commands from later launches
 * to the first one over a named pipe. The constructor tries to take the mutex. A launch that is
 * not primary sends one line with SignalExistingInstanceAsync, and the primary reads lines through
 * RunServerAsync.
 */
using System.IO.Pipes;
using System.Text;

namespace TorraVan.Client.WinForms.Application;

internal sealed class ClientSingleInstanceManager : IDisposable
{
    private readonly Mutex _mutex;
    private readonly bool _ownsMutex;

    public ClientSingleInstanceManager()
    {
        // The "Local\" prefix scopes the mutex to the current session; initiallyOwned is true, so
        // ownership is taken at once if it is granted.
        _mutex = new Mutex(true, @"Local\TorraVanGamePlatform.Client", out _ownsMutex);
    }

    public bool IsPrimaryInstance => _ownsMutex;

    public async Task<bool> SignalExistingInstanceAsync(string command, CancellationToken cancellationToken)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", "TorraVanGamePlatform.ClientActivation", PipeDirection.Out, PipeOptions.Asynchronous);
            // Waits up to 2000 ms; a timeout or any other failure makes the method return false.
            await pipe.ConnectAsync(2000, cancellationToken).ConfigureAwait(false);
            // UTF-8 without a byte order mark; leaveOpen is set because the pipe has its own
            // using.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true)
            {
                AutoFlush = true
            };
            await writer.WriteLineAsync(command.AsMemory(), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task RunServerAsync(Func<string, Task> onCommand, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A new single-instance server is made for each connection, so a client waits while
            // the previous command is still being handled.
            using var server = new NamedPipeServerStream("TorraVanGamePlatform.ClientActivation", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Cancellation throws here, ending the loop with an exception rather than through the
            // while test.
            await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            using var reader = new StreamReader(server, Encoding.UTF8, true, 1024, leaveOpen: true);
            // Only the first line of each connection is read.
            var command = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(command))
            {
                await onCommand(command.Trim()).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        // Only the owning thread may release the mutex, so a launch that never owned it just
        // disposes it.
        if (_ownsMutex)
        {
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
    }
}
