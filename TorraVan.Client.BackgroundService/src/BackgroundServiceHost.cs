/*
 * Runs a background process that keeps several long-running loops going at once and routes
 * realtime events either to a connected desktop client or to local tray notifications.
 * BackgroundServiceHost.RunAsync starts a StateFileGuardian, the update and integrity
 * coordinators, an IPC command server, a local bridge server for the client and a WebSocket
 * client, and awaits them all until the token is cancelled. Events from the WebSocket, from the
 * server's pending backlog and from the coordinators' callbacks all pass through
 * HandleRealtimeEnvelopeAsync. That method drops pings and recently seen ids, forwards to the
 * client when one is connected, and otherwise queues the event on disk and then either launches
 * the client or shows a notification. BackgroundServiceLogService appends structured entries to a
 * per-run log file, and BackgroundServiceNotifier shows short-lived tray balloons.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Core.Storage;
using TorraVan.Client.Services.AutoUpdate;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Authentication;
using TorraVan.Client.Services.CloudSaves;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.Integrity;
using TorraVan.Client.Services.PlaySessions;
using TorraVan.Client.Services.Processes;
using TorraVan.Client.Services.Realtime;
using TorraVan.Client.Services.Transfers;

namespace TorraVan.Client.BackgroundService;

/// <summary>
/// Owns the shared services and wires their callbacks back into its own routing methods, so that
/// coordinator notifications, cloud save tasks and server events are all deduplicated and delivered
/// the same way.
/// </summary>
internal sealed class BackgroundServiceHost
{
    /// <summary>
    /// Upper bound on remembered event ids; once a 513th distinct id is recorded, the oldest one is
    /// evicted and would be accepted again if it arrived later.
    /// </summary>
    private const int RecentRealtimeMessageLimit = 512;
    /// <summary>
    /// Used as the message of locally raised repair notices and as the fallback text when a
    /// received repair event carries no readable message.
    /// </summary>
    private const string IntegrityRepairNotificationMessage = "我们刚刚检测到您游戏库中的游戏被篡改，我们已自动修复。";

    private readonly AutoUpdateCoordinator _coordinator;
    private readonly LocalRealtimeBridgeServer _bridgeServer = new();
    private readonly BackgroundServiceWebSocketClient _webSocketClient = new();
    private readonly SettingsManager _settingsManager = new(null!);
    private readonly BackgroundServiceNotifier _notifier = new();
    private readonly PendingClientRealtimeEventStore _pendingClientEventStore = new();
    private readonly PendingCloudSaveTaskStore _pendingCloudSaveTaskStore = new();
    private readonly CloudSaveService _cloudSaveService = new(null!, null!, null!);
    private readonly ClientAuthSessionService _authSessionService;
    /// <summary>
    /// Guards both the id set and the order queue together, because routing can be entered from
    /// several of the loops started in RunAsync at the same time.
    /// </summary>
    private readonly object _realtimeSync = new();
    /// <summary>
    /// Holds the same ids as the queue below; the set answers "seen before?" in one lookup, while
    /// the queue records arrival order for eviction.
    /// </summary>
    private readonly HashSet<string> _recentRealtimeMessageIds = new(StringComparer.Ordinal);
    private readonly Queue<string> _recentRealtimeMessageOrder = new();
    private readonly BackgroundServiceLogService _logService;
    /// <summary>
    /// Defaults to a no-op, so a shutdown command still gets a success reply even when no shutdown
    /// action was supplied.
    /// </summary>
    private readonly Action _requestShutdown;
    private readonly GamePlaySessionTracker _gamePlaySessionTracker;
    private readonly GameIntegrityCoordinator _integrityCoordinator;

    public BackgroundServiceHost(BackgroundServiceLogService logService, Action? requestShutdown = null)
    {
        _logService = logService;
        _requestShutdown = requestShutdown ?? (() => { });
        _authSessionService = new ClientAuthSessionService(_settingsManager);
        // The tracker is handed EnqueueCloudSaveUploadTaskAsync, so cloud save upload tasks it
        // produces are persisted and announced through the normal event routing.
        _gamePlaySessionTracker = new GamePlaySessionTracker(
            null,
            _cloudSaveService,
            null,
            EnqueueCloudSaveUploadTaskAsync);
        // Update notifications raised by the coordinator come back through
        // DispatchClientNotificationAsync, and its errors go to this log.
        _coordinator = new AutoUpdateCoordinator(_settingsManager, _authSessionService, new LibraryIndexService(), new GameInstallationService(), _gamePlaySessionTracker, DispatchClientNotificationAsync, logService.Error);
        // The integrity coordinator shares the settings, auth session and update coordinator with
        // the rest of the host and reports successful repairs through
        // DispatchIntegrityRepairSucceededAsync.
        _integrityCoordinator = new GameIntegrityCoordinator(
            _settingsManager,
            _authSessionService,
            new LibraryIndexService(),
            new GameIntegrityService(),
            new GameIntegrityRepairService(),
            _coordinator,
            DispatchIntegrityRepairSucceededAsync,
            logService.Info,
            logService.Error);
    }

    /// <summary>
    /// Runs until every started loop has completed, which normally happens when the token is
    /// cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        _logService.Info("background.run.begin", "后台服务主循环开始。");
        // The running flag is set before any loop starts and cleared in the finally block, so it
        // also resets after a fault or cancellation.
        _coordinator.MarkRunning(true);
        using var stateGuardian = new StateFileGuardian();
        try
        {
            var ipcServer = new AutoUpdateBackgroundServiceServer(
                (command, payloadJson, token) =>
                {
                    // A null command is treated as empty, and the command is trimmed and
                    // lowercased, so " PING " matches "ping"; anything unknown gets a failure
                    // reply with the current state. The play-session command blocks this handler
                    // until the launch attempt finishes.
                    AutoUpdateBackgroundServiceResponse response = (command ?? string.Empty).Trim().ToLowerInvariant() switch
                    {
                        "ping" => new AutoUpdateBackgroundServiceResponse
                        {
                            Success = true,
                            Message = "ok",
                            State = _coordinator.LoadState(),
                        },
                        "state" => new AutoUpdateBackgroundServiceResponse
                        {
                            Success = true,
                            Message = "ok",
                            State = _coordinator.LoadState(),
                        },
                        "refresh" => BuildRefreshResponse(),
                        "shutdown" => BuildShutdownResponse(),
                        "track_game_play_session" => TrackGamePlaySessionAsync(payloadJson, token).GetAwaiter().GetResult(),
                        _ => new AutoUpdateBackgroundServiceResponse
                        {
                            Success = false,
                            Message = "不支持的后台服务命令。",
                            State = _coordinator.LoadState(),
                        },
                    };
                    // Every branch above is already complete, so the reply is wrapped in a
                    // finished task.
                    return Task.FromResult(response);
                });

            // Task.WhenAll waits for all six tasks even if one of them faults, and only then
            // rethrows, so a single failing loop does not stop the others.
            await Task.WhenAll(
                stateGuardian.RunAsync(cancellationToken),
                _coordinator.RunLoopAsync(cancellationToken),
                _integrityCoordinator.RunLoopAsync(cancellationToken),
                ipcServer.RunAsync(cancellationToken),
                _bridgeServer.RunAsync(cancellationToken),
                _webSocketClient.RunAsync(
                    BuildWebSocketConnectInfoAsync,
                    DrainPendingRealtimeEventsAsync,
                    HandleRealtimeEnvelopeWithAckAsync,
                    (eventType, details) => _logService.Info($"background.websocket.{eventType}", "后台服务 WebSocket 状态变更。", details),
                    (eventType, exception) => _logService.Error($"background.websocket.{eventType}", "后台服务 WebSocket 发生异常。", null, exception),
                    cancellationToken)).ConfigureAwait(false);
        }
        finally
        {
            _coordinator.MarkRunning(false);
            _logService.Info("background.run.end", "后台服务主循环结束。");
        }
    }

    /// <summary>
    /// Returns null when the login is invalidated or no usable session exists; otherwise it returns
    /// the WebSocket address and a freshly refreshed access token.
    /// </summary>
    private async Task<(string WebSocketUrl, string AccessToken)?> BuildWebSocketConnectInfoAsync(CancellationToken cancellationToken)
    {
        using var api = new ApiClient(RuntimeInfo.ApiBaseUrl);
        var refresh = await _authSessionService.RefreshSessionAsync(api, "windows-background-service", cancellationToken).ConfigureAwait(false);
        if (refresh.Invalidated)
        {
            _logService.Warning("background.websocket.invalidated", "后台服务检测到本地登录状态已失效，已清理失效令牌并停止自动重试。", new Dictionary<string, object?>
            {
                ["message"] = refresh.ErrorMessage,
            });
            return null;
        }

        if (!refresh.Success || refresh.Payload is null)
        {
            _logService.Warning("background.websocket.skipped", "未找到可用登录状态，暂不建立实时连接。");
            return null;
        }

        var payload = refresh.Payload;
        _logService.Info("background.websocket.connected", "后台服务已刷新令牌并准备建立实时连接。", new Dictionary<string, object?>
        {
            ["user_id"] = payload.User.Id,
            ["username"] = payload.User.Username,
        });

        var apiBase = new Uri(RuntimeInfo.ApiBaseUrl.TrimEnd('/'));
        var builder = new UriBuilder(apiBase)
        {
            Scheme = apiBase.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
            Path = $"{apiBase.AbsolutePath.TrimEnd('/')}/realtime/ws",
        };
        return (builder.Uri.ToString(), payload.AccessToken);
    }

    /// <summary>
    /// Handles the event first and acknowledges it only afterwards, so an exception during handling
    /// leaves the event unacknowledged and open to redelivery by the server.
    /// </summary>
    private async Task HandleRealtimeEnvelopeWithAckAsync(
        RealtimeEnvelope envelope,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // Pings are kept out of the log so that keep-alive traffic does not flood it.
        var envelopeType = (envelope.Type ?? string.Empty).Trim();
        if (!string.Equals(envelopeType, "ping", StringComparison.OrdinalIgnoreCase))
        {
            _logService.Info("background.realtime.received", "后台服务收到实时事件。", new Dictionary<string, object?>
            {
                ["message_id"] = envelope.MessageId,
                ["type"] = envelope.Type,
            });
        }

        await HandleRealtimeEnvelopeAsync(envelope, cancellationToken).ConfigureAwait(false);
        await AcknowledgeRealtimeEventAsync(accessToken, envelope.MessageId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Central routing for every event, whether it comes from the socket, from the server backlog
    /// or from local dispatchers.
    /// </summary>
    private async Task HandleRealtimeEnvelopeAsync(RealtimeEnvelope envelope, CancellationToken cancellationToken)
    {
        var envelopeType = (envelope.Type ?? string.Empty).Trim();
        if (string.Equals(envelopeType, "ping", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Ids that are blank are never remembered, so such events always pass this check.
        if (!RememberRealtimeMessage(envelope.MessageId))
        {
            _logService.Info("background.realtime.duplicate", "后台服务忽略重复实时事件。", new Dictionary<string, object?>
            {
                ["message_id"] = envelope.MessageId,
                ["type"] = envelope.Type,
            });
            return;
        }

        // When a client is connected, the event goes straight to it. Otherwise it is stored on
        // disk and then either handed to a launched client or shown as a notification.
        if (_bridgeServer.IsClientConnected)
        {
            _logService.Info("background.realtime.forward_client", "客户端在线，后台服务将实时事件转发给客户端。", new Dictionary<string, object?>
            {
                ["message_id"] = envelope.MessageId,
                ["type"] = envelope.Type,
            });
            // After a successful publish, any copy queued earlier under the same id is cleared so
            // that a later flush cannot deliver it a second time. A failed publish forgets the id,
            // so the server's redelivery of the unacknowledged event is handled again.
            try
            {
                await _bridgeServer.PublishAsync(envelope, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                lock (_realtimeSync)
                {
                    _recentRealtimeMessageIds.Remove(envelope.MessageId);
                }

                throw;
            }
            // Runs only after a successful publish, because the catch block above rethrows.
            RemovePendingClientEvent(envelope.MessageId, "background.realtime.forwarded_cleared");
            return;
        }

        // The event is written to disk before any launch attempt, so it survives if the client
        // does not connect in time.
        _pendingClientEventStore.Enqueue(envelope);
        // Settings are read again for each event, so a change to the launch preference takes
        // effect on the next event.
        var settings = _settingsManager.Load();
        _logService.Info("background.realtime.queue_pending", "客户端不在线，后台服务已写入待处理事件。", new Dictionary<string, object?>
        {
            ["message_id"] = envelope.MessageId,
            ["type"] = envelope.Type,
            ["allow_launch_client"] = settings.AllowBackgroundServiceToLaunchClient,
        });

        if (settings.AllowBackgroundServiceToLaunchClient)
        {
            _logService.Info("background.client.launch_request", "后台服务准备拉起客户端处理实时事件。", new Dictionary<string, object?>
            {
                ["message_id"] = envelope.MessageId,
                ["type"] = envelope.Type,
            });
            // If the client still has not connected after the wait, the flush returns at once and
            // the event stays queued for a later flush.
            await EnsureClientOnlineAsync(cancellationToken).ConfigureAwait(false);
            await FlushPendingClientEventsToBridgeAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        _logService.Info("background.notification.offline", "后台服务将自行弹出离线通知。", new Dictionary<string, object?>
        {
            ["message_id"] = envelope.MessageId,
            ["type"] = envelope.Type,
        });
        // A notification is shown only when launching the client is not allowed; the queued event
        // remains stored either way.
        ShowNotification(BuildOfflineNotificationMessage(envelope));
    }

    /// <summary>
    /// Returns once the client has connected or the 15 second wait ends, whichever comes first.
    /// </summary>
    private async Task EnsureClientOnlineAsync(CancellationToken cancellationToken)
    {
        if (_bridgeServer.IsClientConnected)
        {
            _logService.Info("background.client.already_connected", "客户端已经连接，无需再次拉起。");
            return;
        }

        ClientLauncher.LaunchHidden();
        _logService.Info("background.client.launched", "后台服务已尝试静默拉起客户端。");
        // The wait's outcome is not used to decide anything here; the log entry records whether a
        // client is connected afterwards.
        await _bridgeServer.WaitForClientConnectionAsync(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
        _logService.Info("background.client.connected", "后台服务等待客户端连接结束。", new Dictionary<string, object?>
        {
            ["client_connected"] = _bridgeServer.IsClientConnected,
        });
    }

    /// <summary>
    /// Publishes stored events in the order the store returns them and removes each one right after
    /// its publish succeeds; a failure part way through leaves that event and all later ones
    /// stored.
    /// </summary>
    private async Task FlushPendingClientEventsToBridgeAsync(CancellationToken cancellationToken)
    {
        if (!_bridgeServer.IsClientConnected)
        {
            return;
        }

        var pendingEvents = _pendingClientEventStore.Load();
        if (pendingEvents.Count == 0)
        {
            return;
        }

        _logService.Info("background.realtime.pending_client_flush.begin", "后台服务开始转发本地待处理客户端事件。", new Dictionary<string, object?>
        {
            ["count"] = pendingEvents.Count,
        });

        foreach (var pendingEvent in pendingEvents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _bridgeServer.PublishAsync(pendingEvent, cancellationToken).ConfigureAwait(false);
            RemovePendingClientEvent(pendingEvent.MessageId, "background.realtime.pending_client_flush.removed");
        }
    }

    /// <summary>
    /// Fetches the server's unacknowledged events, routes each one and acknowledges them in one
    /// batch at the end; if any event throws, none in the batch are acknowledged.
    /// </summary>
    private async Task DrainPendingRealtimeEventsAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var api = new ApiClient(RuntimeInfo.ApiBaseUrl);
        api.SetAccessToken(accessToken);
        var pendingEvents = await api.GetPendingRealtimeEventsAsync(cancellationToken).ConfigureAwait(false);
        if (pendingEvents.Count == 0)
        {
            return;
        }

        _logService.Info("background.realtime.pending_loaded", "后台服务已加载待确认实时事件。", new Dictionary<string, object?>
        {
            ["count"] = pendingEvents.Count,
        });

        var acknowledgedMessageIds = new List<string>(pendingEvents.Count);
        foreach (var pendingEvent in pendingEvents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Duplicates return normally from routing, so their ids are still acknowledged and the
            // server stops resending them.
            await HandleRealtimeEnvelopeAsync(pendingEvent, cancellationToken).ConfigureAwait(false);
            // Blank ids cannot be acknowledged, so they are left out of the batch.
            if (!string.IsNullOrWhiteSpace(pendingEvent.MessageId))
            {
                acknowledgedMessageIds.Add(pendingEvent.MessageId);
            }
        }

        if (acknowledgedMessageIds.Count > 0)
        {
            await api.AcknowledgeRealtimeEventsAsync(acknowledgedMessageIds, cancellationToken).ConfigureAwait(false);
            _logService.Info("background.realtime.pending_acknowledged", "后台服务已确认待处理实时事件。", new Dictionary<string, object?>
            {
                ["count"] = acknowledgedMessageIds.Count,
            });
        }
    }

    /// <summary>
    /// Acknowledges one id with a short-lived client; blank ids are skipped without any request.
    /// </summary>
    private static async Task AcknowledgeRealtimeEventAsync(string accessToken, string messageId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(messageId))
        {
            return;
        }

        using var api = new ApiClient(RuntimeInfo.ApiBaseUrl);
        api.SetAccessToken(accessToken);
        await api.AcknowledgeRealtimeEventsAsync([messageId], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps each known event type, after trimming and lowercasing, to fixed notification text. Only
    /// repair events use the payload's own message, and unknown types get a generic text.
    /// </summary>
    private static string BuildOfflineNotificationMessage(RealtimeEnvelope envelope)
    {
        var envelopeType = (envelope.Type ?? string.Empty).Trim().ToLowerInvariant();
        return envelopeType switch
        {
            "integrity_repair_succeeded"
                => ExtractClientNotificationMessage(envelope, IntegrityRepairNotificationMessage),
            "game_release_published"
                => "检测到新的游戏更新消息，请打开青柠游戏平台进行下一步操作。",
            "platform_client_release_published"
                => "检测到新的平台更新消息，请打开青柠游戏平台进行下一步操作。",
            "upload_permission_reviewed"
                => "你的上传权限申请有新的状态更新，请打开青柠游戏平台查看。",
            "submission_reviewed"
                => "你的投稿有新的状态更新，请打开青柠游戏平台查看。",
            "followed_developer_game_published"
                => "你关注的开发者有新的动态，请打开青柠游戏平台查看。",
            "cloud_save_upload_requested"
                => "有云存档任务等待处理，请打开青柠游戏平台查看。",
            "cloud_save_upload_succeeded"
                => "有新的云存档上传结果，请打开青柠游戏平台查看。",
            "cloud_save_transfer_failed"
                => "云存档传输失败，请打开青柠游戏平台查看详情。",
            _ => "检测到新的平台消息，请打开青柠游戏平台查看。",
        };
    }

    /// <summary>
    /// The id carries a fresh GUID, so each repair notice counts as new in deduplication; these
    /// locally created events are routed but never acknowledged to the server.
    /// </summary>
    private Task DispatchIntegrityRepairSucceededAsync(CancellationToken cancellationToken)
    {
        _logService.Info("background.integrity.notification.dispatch", "后台服务准备分发游戏完整性修复成功通知。");
        var envelope = new RealtimeEnvelope
        {
            MessageId = $"integrity-repair-succeeded:{Guid.NewGuid():N}",
            Type = "integrity_repair_succeeded",
            Payload = new ClientNotificationEvent
            {
                Title = "青柠游戏平台",
                Message = IntegrityRepairNotificationMessage,
            },
        };
        return HandleRealtimeEnvelopeAsync(envelope, cancellationToken);
    }

    /// <summary>
    /// A null notification mode is stored as an empty string, and routing runs without
    /// cancellation, so a notice is not cut short by the token of the loop that raised it.
    /// </summary>
    private Task DispatchClientNotificationAsync(string eventType, string message, string notificationMode)
    {
        _logService.Info("background.notification.dispatch", "后台服务准备分发客户端通知事件。", new Dictionary<string, object?>
        {
            ["event_type"] = eventType,
            ["message"] = message,
            ["notification_mode"] = notificationMode,
        });
        var envelope = new RealtimeEnvelope
        {
            MessageId = $"{eventType}:{Guid.NewGuid():N}",
            Type = eventType,
            Payload = new ClientNotificationEvent
            {
                Title = "青柠游戏平台",
                Message = message,
                NotificationMode = notificationMode ?? string.Empty,
            },
        };
        return HandleRealtimeEnvelopeAsync(envelope, CancellationToken.None);
    }

    /// <summary>
    /// Persists the task, then announces it; the event id is built from TaskId, so announcing the
    /// same task again is dropped as a duplicate while that id is still remembered.
    /// </summary>
    private async Task EnqueueCloudSaveUploadTaskAsync(CloudSaveUploadTaskRequest request)
    {
        _pendingCloudSaveTaskStore.Enqueue(request);
        _logService.Info("background.cloud_save.task_enqueued", "后台服务已写入待上传云存档任务。", new Dictionary<string, object?>
        {
            ["task_id"] = request.TaskId,
            ["game_id"] = request.Record.GameId,
            ["release_id"] = request.Record.ReleaseId,
        });

        await HandleRealtimeEnvelopeAsync(new RealtimeEnvelope
        {
            MessageId = "cloud-save-upload-requested:" + request.TaskId,
            Type = "cloud_save_upload_requested",
            Payload = new ClientNotificationEvent
            {
                Title = "青柠游戏平台",
                Message = $"《{request.Record.Title}》的云存档需要上传。",
            },
        }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Always returns a response rather than throwing; invalid JSON and launch errors become a
    /// failure reply that carries the exception message.
    /// </summary>
    private async Task<AutoUpdateBackgroundServiceResponse> TrackGamePlaySessionAsync(string payloadJson, CancellationToken token)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<TrackGamePlaySessionRequest>(payloadJson);
            // A missing record or a GameId of zero or less is rejected before any launch is
            // attempted.
            if (payload?.Record is null || payload.Record.GameId <= 0)
            {
                return new AutoUpdateBackgroundServiceResponse
                {
                    Success = false,
                    Message = "游戏游玩会话请求缺少有效游戏信息。",
                    State = _coordinator.LoadState(),
                };
            }

            _logService.Info("background.play_session.track_requested", "后台服务收到启动游戏并跟踪游玩会话的请求。", new Dictionary<string, object?>
            {
                ["game_id"] = payload.Record.GameId,
                ["title"] = payload.Record.Title,
                ["release_id"] = payload.Record.ReleaseId,
                ["executable_path"] = payload.Record.ExecutablePath,
                ["save_path"] = payload.Record.SavePath,
            });
            var api = new ApiClient(RuntimeInfo.ApiBaseUrl);
            // When the API client asks for a token refresh, the session refresh runs and only its
            // success flag is passed back.
            api.SetAccessTokenRefreshHandler(async ct => (await _authSessionService.RefreshSessionAsync(api, "windows-background-service", ct).ConfigureAwait(false)).Success);
            // A null result means the game session did not start, and that becomes Success false
            // in the reply.
            var started = await _gamePlaySessionTracker.LaunchAndTrackAsync(api, payload.Record, null, token).ConfigureAwait(false);
            _logService.Info("background.play_session.track_result", "后台服务已处理启动游戏请求。", new Dictionary<string, object?>
            {
                ["game_id"] = payload.Record.GameId,
                ["title"] = payload.Record.Title,
                ["started"] = started is not null,
            });
            return new AutoUpdateBackgroundServiceResponse
            {
                Success = started is not null,
                Message = started is not null ? "ok" : "游戏游玩会话未能启动。",
                State = _coordinator.LoadState(),
            };
        }
        catch (Exception exception)
        {
            _logService.Error("background.play_session.track_failed", "后台服务启动游戏游玩会话失败。", null, exception);
            return new AutoUpdateBackgroundServiceResponse
            {
                Success = false,
                Message = exception.Message,
                State = _coordinator.LoadState(),
            };
        }
    }

    /// <summary>
    /// Reads the message from a typed payload first; otherwise it serializes the payload and reads
    /// it back as a notification, which handles loosely typed payloads such as parsed JSON. Any
    /// failure or blank message falls back to the given text.
    /// </summary>
    private static string ExtractClientNotificationMessage(RealtimeEnvelope envelope, string fallback)
    {
        if (envelope.Payload is ClientNotificationEvent typed
            && !string.IsNullOrWhiteSpace(typed.Message))
        {
            return typed.Message;
        }

        try
        {
            var json = JsonSerializer.Serialize(envelope.Payload);
            var parsed = JsonSerializer.Deserialize<ClientNotificationEvent>(json);
            if (!string.IsNullOrWhiteSpace(parsed?.Message))
            {
                return parsed!.Message;
            }
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// Returns false only for an id already in the window. With the limit of 512, a 513th distinct
    /// id evicts the first, after which the first would be accepted again.
    /// </summary>
    private bool RememberRealtimeMessage(string messageId)
    {
        if (string.IsNullOrWhiteSpace(messageId))
        {
            return true;
        }

        lock (_realtimeSync)
        {
            if (!_recentRealtimeMessageIds.Add(messageId))
            {
                return false;
            }

            _recentRealtimeMessageOrder.Enqueue(messageId);
            // A loop rather than a single dequeue keeps the set and queue trimmed to the limit
            // even if they somehow grew past it.
            while (_recentRealtimeMessageOrder.Count > RecentRealtimeMessageLimit)
            {
                var stale = _recentRealtimeMessageOrder.Dequeue();
                _recentRealtimeMessageIds.Remove(stale);
            }
        }

        return true;
    }

    private void ShowNotification(string message)
    {
        _logService.Info("background.notification.show", "后台服务显示通知。", new Dictionary<string, object?>
        {
            ["message"] = message,
        });
        _notifier.ShowInfo(message);
    }

    /// <summary>
    /// Blank ids were never stored, so there is nothing to remove and nothing is logged.
    /// </summary>
    private void RemovePendingClientEvent(string messageId, string eventType)
    {
        if (string.IsNullOrWhiteSpace(messageId))
        {
            return;
        }

        _pendingClientEventStore.Remove(messageId);
        _logService.Info(eventType, "后台服务已移除本地待处理客户端事件。", new Dictionary<string, object?>
        {
            ["message_id"] = messageId,
        });
    }

    /// <summary>
    /// Queues a refresh and replies at once with the current state; the check itself runs later in
    /// the coordinator's loop.
    /// </summary>
    private AutoUpdateBackgroundServiceResponse BuildRefreshResponse()
    {
        _coordinator.RequestRefresh();
        return new AutoUpdateBackgroundServiceResponse
        {
            Success = true,
            Message = "后台更新服务检查已加入队列。",
            State = _coordinator.LoadState(),
        };
    }

    private AutoUpdateBackgroundServiceResponse BuildShutdownResponse()
    {
        // The 200 ms delay lets this reply be sent back to the caller before the shutdown action
        // runs.
        _ = Task.Run(async () =>
        {
            await Task.Delay(200).ConfigureAwait(false);
            _requestShutdown();
        });

        return new AutoUpdateBackgroundServiceResponse
        {
            Success = true,
            Message = "后台服务正在退出。",
            State = _coordinator.LoadState(),
        };
    }
}

/// <summary>
/// Writes timestamped, leveled entries with optional JSON details to one file per process run.
/// </summary>
internal sealed class BackgroundServiceLogService
{
    private readonly string _logFilePath;
    private readonly object _syncRoot = new();

    public BackgroundServiceLogService()
    {
        // Every earlier background-service log is deleted first, so only the current run's file
        // remains apart from files that could not be deleted.
        CleanupOldLogs();
        // The name uses local time down to the second, for example
        // background-service-20240101-093000.log.
        _logFilePath = Path.Combine(AppPaths.LogsRoot, $"background-service-{DateTime.Now:yyyyMMdd-HHmmss}.log");
    }

    public void Info(string eventType, string message, IReadOnlyDictionary<string, object?>? details = null)
        => Write("info", eventType, message, details, null);

    public void Warning(string eventType, string message, IReadOnlyDictionary<string, object?>? details = null)
        => Write("warning", eventType, message, details, null);

    public void Error(string eventType, string message, IReadOnlyDictionary<string, object?>? details = null, Exception? exception = null)
        => Write("error", eventType, message, details, exception);

    private static void CleanupOldLogs()
    {
        foreach (var file in Directory.EnumerateFiles(AppPaths.LogsRoot, "background-service-*.log"))
        {
            try
            {
                File.Delete(file);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Writes one header line, then optionally a "details:" line and indented JSON; an exception
    /// adds a traceback entry to the details.
    /// </summary>
    private void Write(string level, string eventType, string message, IReadOnlyDictionary<string, object?>? details, Exception? exception)
    {
        JsonNode? detailsNode = null;
        if (details is { Count: > 0 })
        {
            detailsNode = JsonSerializer.SerializeToNode(details);
        }

        if (exception is not null)
        {
            // Details from a dictionary serialize to a JSON object; when no details were given, a
            // new object is created to hold the traceback.
            detailsNode = detailsNode is JsonObject obj
                ? obj
                : new JsonObject();
            detailsNode["traceback"] = exception.ToString();
        }

        var timestamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var lines = new List<string> { $"{timestamp} [{level.ToUpperInvariant()}] {eventType}: {message}" };
        if (detailsNode is not null)
        {
            lines.Add("details:");
            lines.Add(detailsNode.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        // The lock keeps entries from concurrent callers in this process from interleaving within
        // the file.
        lock (_syncRoot)
        {
            File.AppendAllLines(_logFilePath, lines, Encoding.UTF8);
        }
    }
}

/// <summary>
/// Shows each message as a standalone tray balloon that is cleaned up a few seconds later.
/// </summary>
internal sealed class BackgroundServiceNotifier
{
    private static readonly TimeSpan NotificationLifetime = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Each call creates its own tray icon, so several messages in a row each appear as a separate
    /// icon for about five seconds.
    /// </summary>
    public void ShowInfo(string message)
    {
        var notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Visible = true,
            Text = "青柠游戏平台后台服务",
            Icon = ResolveIcon(),
            BalloonTipTitle = "青柠游戏平台后台服务",
            BalloonTipText = message,
            BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info,
        };
        notifyIcon.ShowBalloonTip(3000);
        // Cleanup is started and not awaited, so the caller returns right away.
        _ = DisposeLaterAsync(notifyIcon);
    }

    /// <summary>
    /// Cleanup sits in finally so it runs even if the delay throws, and any error during disposal
    /// is ignored.
    /// </summary>
    private static async Task DisposeLaterAsync(System.Windows.Forms.NotifyIcon notifyIcon)
    {
        try
        {
            await Task.Delay(NotificationLifetime).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                var icon = notifyIcon.Icon;
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                // The icon extracted for this notice is its own; the shared stock icon is kept.
                if (!ReferenceEquals(icon, SystemIcons.Application))
                {
                    icon?.Dispose();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Uses the executable's associated icon and falls back to the stock application icon when
    /// extraction returns null or throws.
    /// </summary>
    private static Icon ResolveIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }
}
