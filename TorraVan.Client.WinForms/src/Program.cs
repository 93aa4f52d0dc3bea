/*
 * Entry point for the desktop client. It first hooks three global exception handlers that log the
 * error and try to upload the current session's logs. It then reads launch options from the
 * command line, either as flags or as custom-scheme URIs. A second process only forwards one
 * command string to the already running instance and exits. The primary instance builds the
 * application context, listens in the background for forwarded commands and runs the message loop
 * until the context ends.
 */
using TorraVan.Client.Core.Logging;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Logging;

namespace TorraVan.Client.WinForms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // With CatchException, exceptions on the UI thread raise the ThreadException event below
        // instead of going the default way.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // The log service is created before any handler is attached, because all three handlers
        // capture it.
        var logService = new ClientLogService("winforms", 500);

        System.Windows.Forms.Application.ThreadException += (_, eventArgs) =>
        {
            logService.Error("app.thread_exception", "WinForms UI 线程发生未处理异常。", exception: eventArgs.Exception);
            // The upload runs synchronously, with its 8-second limit, before the message box
            // appears.
            TryUploadCurrentSessionLogs(logService);
            ShowUnhandledExceptionMessage(eventArgs.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            // ExceptionObject need not be an Exception; the `as` cast then gives null and the
            // entry is logged without an exception.
            var exception = eventArgs.ExceptionObject as Exception;
            logService.Error(
                "app.unhandled_exception",
                "应用进程发生未处理异常。",
                data: new Dictionary<string, object?> { ["is_terminating"] = eventArgs.IsTerminating },
                exception: exception);
            // Unlike the UI-thread handler, no message box is shown here; is_terminating records
            // whether the runtime is ending the process.
            TryUploadCurrentSessionLogs(logService);
        };
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            logService.Error("app.unobserved_task_exception", "后台任务出现未观察异常。", exception: eventArgs.Exception);
            TryUploadCurrentSessionLogs(logService);
            // Marking the exception observed stops it from being reported again as unobserved.
            eventArgs.SetObserved();
        };

        var launchOptions = ParseLaunchOptions(args);
        using var singleInstanceManager = new Application.ClientSingleInstanceManager();
        if (!singleInstanceManager.IsPrimaryInstance)
        {
            // Priority is launch game, then open detail, then background, then show window. For
            // example, "--launch-game 7 --open-game-detail 9" forwards only the launch command for
            // 7.
            var command = launchOptions.LaunchGameId.HasValue && launchOptions.LaunchGameId.Value > 0
                ? ClientActivationCommands.BuildLaunchGameCommand(launchOptions.LaunchGameId.Value)
                : launchOptions.OpenGameDetailId.HasValue && launchOptions.OpenGameDetailId.Value > 0
                    ? ClientActivationCommands.BuildOpenGameDetailCommand(launchOptions.OpenGameDetailId.Value)
                    : launchOptions.StartHiddenToTray
                        ? "background-activation"
                        : "show-main-window";

            // Main is synchronous, so it blocks on the signal; returning straight after means the
            // second process never builds any UI.
            singleInstanceManager.SignalExistingInstanceAsync(command, CancellationToken.None).GetAwaiter().GetResult();
            return;
        }

        using var activationCts = new CancellationTokenSource();
        using var appContext = new Application.ClientApplicationContext(launchOptions, logService);
        // The context can ask to exit while it is being built; the listener has not started yet,
        // so cancelling the token is the only cleanup needed.
        if (appContext.ExitRequested)
        {
            activationCts.Cancel();
            return;
        }

        // The listener task is discarded and stopped only through activationCts. Game-launch and
        // game-detail commands are tried first; any other string activates the app, and only
        // "background-activation" (in any case) keeps the window hidden.
        _ = singleInstanceManager.RunServerAsync(
            command =>
            {
                if (ClientActivationCommands.TryParseLaunchGameCommand(command, out var externalLaunchGameId))
                {
                    appContext.HandleLaunchGameFromExternalCommand(externalLaunchGameId);
                    return Task.CompletedTask;
                }

                if (ClientActivationCommands.TryParseOpenGameDetailCommand(command, out var externalGameId))
                {
                    appContext.HandleOpenGameDetailFromExternalCommand(externalGameId);
                    return Task.CompletedTask;
                }

                var shouldShowWindow = !string.Equals(command, "background-activation", StringComparison.OrdinalIgnoreCase);
                appContext.ActivateFromExternalCommand(shouldShowWindow);
                return Task.CompletedTask;
            },
            activationCts.Token);

        // Run blocks until the context exits; cancelling afterwards stops the command listener.
        System.Windows.Forms.Application.Run(appContext);
        activationCts.Cancel();
    }

    private static void ShowUnhandledExceptionMessage(Exception exception)
    {
        try
        {
            MessageBox.Show(
                "客户端发生了未处理异常，相关日志已保存在本地。请重启客户端后在个人中心上传日志。\n\n" + exception.Message,
                "zenrobex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        catch
        {
            // Ignore UI fallback failures during process shutdown.
        }
    }

    private static void TryUploadCurrentSessionLogs(ClientLogService logService)
    {
        try
        {
            // Each call builds its own API client, and the 8-second token caps how long shutdown
            // can wait on the upload.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var apiClient = new ApiClient(RuntimeInfo.ApiBaseUrl);
            var uploadCoordinator = new ClientLogUploadCoordinator();
            uploadCoordinator.UploadCurrentSessionAsync(apiClient, logService, timeoutCts.Token).GetAwaiter().GetResult();
        }
        catch
        {
            // Ignore upload failures during shutdown path.
        }
    }

    private static Application.ClientLaunchOptions ParseLaunchOptions(string[] args)
    {
        // The background flag counts wherever it appears among the arguments.
        var startHiddenToTray = args.Any(arg =>
            string.Equals(arg, "--background-activation", StringComparison.OrdinalIgnoreCase));
        var launchGameId = TryParseLaunchGameId(args);
        var openGameDetailId = TryParseOpenGameDetailId(args);

        return new Application.ClientLaunchOptions
        {
            StartHiddenToTray = startHiddenToTray,
            LaunchGameId = launchGameId,
            OpenGameDetailId = openGameDetailId,
            SuppressUserInterface = launchGameId.HasValue
        };
    }

    private static int? TryParseLaunchGameId(string[] args)
    {
        // Arguments are scanned left to right and the first valid match wins. For "--launch-game
        // 0" the flag is skipped, then "0" is itself tried as a URI, fails, and scanning goes on.
        for (var index = 0; index < args.Length; index++)
        {
            var item = (args[index] ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }

            if (string.Equals(item, "--launch-game", StringComparison.OrdinalIgnoreCase)
                && index + 1 < args.Length
                && int.TryParse(args[index + 1], out var gameId)
                && gameId > 0)
            {
                return gameId;
            }

            if (TryParseLaunchGameUri(item, out var uriGameId))
            {
                return uriGameId;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts an absolute URI of the custom scheme with host launch-game and a positive integer as
    /// the first non-empty path segment. "…//launch-game/42/" has path "/42/", which trims to "42"
    /// and gives 42. A bare "…//launch-game" has path "/", which leaves no segments and returns
    /// false.
    /// </summary>
    private static bool TryParseLaunchGameUri(string value, out int gameId)
    {
        gameId = 0;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, "torravan", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(uri.Host, "launch-game", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var segments = uri.AbsolutePath
            .Trim('/')
            .Split('/').Select(segment => segment.Trim()).Where(segment => segment.Length > 0).ToArray();
        return segments.Length >= 1
               && int.TryParse(segments[0], out gameId)
               && gameId > 0;
    }

    /// <summary>
    /// Same scan as TryParseLaunchGameId, but for the --open-game-detail flag and the game-detail
    /// URI host.
    /// </summary>
    private static int? TryParseOpenGameDetailId(string[] args)
    {
        for (var index = 0; index < args.Length; index++)
        {
            var item = (args[index] ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }

            if (string.Equals(item, "--open-game-detail", StringComparison.OrdinalIgnoreCase)
                && index + 1 < args.Length
                && int.TryParse(args[index + 1], out var gameId)
                && gameId > 0)
            {
                return gameId;
            }

            if (TryParseOpenGameDetailUri(item, out var uriGameId))
            {
                return uriGameId;
            }
        }

        return null;
    }

    /// <summary>
    /// Same as TryParseLaunchGameUri, except that the host must be game-detail.
    /// </summary>
    private static bool TryParseOpenGameDetailUri(string value, out int gameId)
    {
        gameId = 0;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, "torravan", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(uri.Host, "game-detail", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var segments = uri.AbsolutePath
            .Trim('/')
            .Split('/').Select(segment => segment.Trim()).Where(segment => segment.Length > 0).ToArray();
        return segments.Length >= 1
               && int.TryParse(segments[0], out gameId)
               && gameId > 0;
    }
}
