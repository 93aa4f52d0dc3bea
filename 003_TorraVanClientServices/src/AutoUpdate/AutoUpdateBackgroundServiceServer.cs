using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace TorraVan.Client.Services.AutoUpdate;

/// <summary>
/// 后台服务控制通道的服务端：每个连接读取一条请求，交给宿主的处理函数，写回一条应答。
/// 连接并发处理，一个慢命令不会挡住其它命令；处理函数抛出的异常变成失败应答。
/// </summary>
public sealed class AutoUpdateBackgroundServiceServer
{
    private static readonly TimeSpan RequestReadTimeout = TimeSpan.FromSeconds(10);
    private readonly Func<string, string, CancellationToken, Task<AutoUpdateBackgroundServiceResponse>> _handler;
    private readonly string _pipeName;

    /// <summary>
    /// handler 收到命令、负载 JSON（无负载时为空字符串）以及服务生命周期的取消令牌。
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
                // WaitAsync：Mono 的 WaitForConnectionAsync 不响应取消，由它在取消时返回，finally 再释放管道。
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
                // 管道创建或等待失败（例如实例暂时用尽）时稍后重试。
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
                // 客户端提前断开或请求超时：放弃这个连接即可。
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
