using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace TorraVan.Client.Services.AutoUpdate;

/// <summary>
/// Server side of the service's control pipe: each connection reads one request, hands it to the host's
/// handler and writes one response. Connections run side by side; a handler exception becomes a failure.
/// </summary>
public sealed class AutoUpdateBackgroundServiceServer
{
    private static readonly TimeSpan RequestReadTimeout = TimeSpan.FromSeconds(10);
    private readonly Func<string, string, CancellationToken, Task<AutoUpdateBackgroundServiceResponse>> _handler;
    private readonly string _pipeName;

    /// <summary>
    /// The handler gets the command, the payload JSON (empty when none) and the service's cancellation token.
    /// </summary>
    public AutoUpdateBackgroundServiceServer(
        Func<string, string, CancellationToken, Task<AutoUpdateBackgroundServiceResponse>> handler,
        string? pipeName = null)
    {
        _handler = handler;
        _pipeName = string.IsNullOrWhiteSpace(pipeName) ? AutoUpdateBackgroundServiceProtocol.PipeName : pipeName!;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var connections = new List<Task>();
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // WaitAsync returns on cancel, which Mono's WaitForConnectionAsync ignores; finally frees the pipe.
                await pipe.WaitForConnectionAsync(cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
                var connected = pipe;
                pipe = null;
                connections.Add(Task.Run(() => HandleConnectionAsync(connected, cancellationToken)));
                connections.RemoveAll(task => task.IsCompleted);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                // Creating or waiting on the pipe failed (e.g. no instance free): retry shortly.
                await DelayQuietlyAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                pipe?.Dispose();
            }
        }

        await Task.WhenAll(connections).ConfigureAwait(false);
    }

    private async Task HandleConnectionAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        using (pipe)
        {
            try
            {
                using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                readTimeout.CancelAfter(RequestReadTimeout);
                string? line;
                using (readTimeout.Token.Register(pipe.Dispose))
                {
                    using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                    line = await reader.ReadLineAsync().ConfigureAwait(false);
                }

                if (string.IsNullOrWhiteSpace(line))
                {
                    return;
                }

                AutoUpdateBackgroundServiceResponse response;
                try
                {
                    var request = JsonSerializer.Deserialize<AutoUpdateBackgroundServiceRequest>(line!);
                    response = await _handler(request?.Command ?? string.Empty, request?.PayloadJson ?? string.Empty, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    response = new AutoUpdateBackgroundServiceResponse { Success = false, Message = exception.Message };
                }

                var responseBytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(response) + "\n");
                await pipe.WriteAsync(responseBytes, 0, responseBytes.Length, cancellationToken).ConfigureAwait(false);
                await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    pipe.WaitForPipeDrain();
                }
            }
            catch (Exception)
            {
                // The client left early or the request timed out: drop this connection.
            }
        }
    }

    private static async Task DelayQuietlyAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
