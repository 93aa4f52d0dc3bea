/*
 * Entry point of the background service. A `--shutdown` argument asks an already running instance
 * to stop, giving up after five seconds. Without `--autorun` the process exits at once. Otherwise
 * a named mutex keeps to one instance. Ctrl+C, process exit and the host's own callback all cancel
 * one token, which ends the host run.
 */
using TorraVan.Client.Services.AutoUpdate;

namespace TorraVan.Client.BackgroundService;

internal static class Program
{
    [STAThread]
    private static async Task Main(string[] args)
    {
        var logService = new BackgroundServiceLogService();
        // Arguments match case-insensitively, and `--shutdown` is checked first, so it wins even
        // when `--autorun` is also given.
        if (args.Any(argument => string.Equals(argument, "--shutdown", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                logService.Info("background.shutdown_request", "收到后台服务关闭请求。");
                // A timeout cancellation lands in the catch-all below like any other failure.
                using var shutdownCancellationSource = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await new AutoUpdateBackgroundServiceClient()
                    .RequestShutdownAsync(shutdownCancellationSource.Token)
                    .ConfigureAwait(false);
            }
            catch
            {
                // 关闭请求失败时直接退出，无需额外处理。
            }
            return;
        }

        // 仅在带 autorun 参数启动时才运行后台服务，手动启动直接退出。
        if (!args.Any(argument => string.Equals(argument, "--autorun", StringComparison.OrdinalIgnoreCase)))
        {
            logService.Info("background.skipped", "未检测到 autorun 参数，后台服务直接退出。");
            return;
        }

        // The mutex is created already owned, and `Local\` scopes the name to the current session.
        // `createdNew` is false when another process there holds it.
        using var mutex = new Mutex(true, "Local\\TorraVanGamePlatform.BackgroundService", out var createdNew);
        if (!createdNew)
        {
            logService.Info("background.single_instance", "后台服务已在运行，本次启动已忽略。");
            return;
        }

        using var cancellationSource = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Setting Cancel keeps the process alive, so the host can stop through the token.
            eventArgs.Cancel = true;
            cancellationSource.Cancel();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // After Main has returned the source is already disposed, and there is nothing left to
            // cancel.
            try
            {
                cancellationSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        };

        // The callback lets the host end its own run by cancelling the same token.
        var host = new BackgroundServiceHost(logService, () => cancellationSource.Cancel());
        try
        {
            logService.Info("background.start", "后台服务启动。");
            await host.RunAsync(cancellationSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            logService.Info("background.cancelled", "后台服务收到取消信号并退出。");
        }
        catch (Exception exception)
        {
            logService.Error("background.crash", "后台服务异常退出。", exception: exception);
            // The exception is rethrown after logging, so the process still fails. The finally
            // block logs the exit in every case.
            throw;
        }
        finally
        {
            logService.Info("background.exit", "后台服务进程结束。");
        }
    }
}
