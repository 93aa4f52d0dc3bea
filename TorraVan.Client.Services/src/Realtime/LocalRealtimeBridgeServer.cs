/*
 * Relays realtime events from a background process to one foreground client over an authenticated
 * local IPC channel. Undelivered events sit in a queue that is saved through the pending-event
 * store on every change and reloaded at construction. RunAsync accepts one client at a time,
 * records its session, and runs a flush loop and a status read loop until either ends. Publishing
 * sends directly only when the client has reported "ready" and nothing is queued. A shared lock
 * guards the current session and client state.
 */
using System.IO.Pipes;
using System.Collections.Concurrent;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Security;

namespace TorraVan.Client.Services.Realtime;

/// <summary>
/// 后台进程内的实时转发端。
/// 只负责把实时事件转发给前台客户端。
/// </summary>
public sealed class LocalRealtimeBridgeServer
{
    /// <summary>
    /// Holds unsent events in order; saved to the store after each enqueue and each successful
    /// flush.
    /// </summary>
    private readonly ConcurrentQueue<RealtimeEnvelope> _pendingMessages = new();
    private readonly RealtimePendingEventStore _pendingEventStore = new();
    /// <summary>
    /// Starts at zero with a maximum of one, so at most one connection signal is pending for
    /// WaitForClientConnectionAsync.
    /// </summary>
    private readonly SemaphoreSlim _clientConnectedSignal = new(0, 1);
    private readonly LocalIpcSecureChannel _secureChannel = new();
    private readonly object _sync = new();
    private LocalIpcSecureSession? _session;
    private string _clientState = "starting";

    public LocalRealtimeBridgeServer()
    {
        foreach (var envelope in _pendingEventStore.Load())
        {
            _pendingMessages.Enqueue(envelope);
        }
    }

    /// <summary>
    /// 当前是否已经有前台客户端连到这条局部 IPC 通道。
    /// </summary>
    public bool IsClientConnected
    {
        get
        {
            lock (_sync)
            {
                return _session is not null;
            }
        }
    }

    /// <summary>
    /// 后台进程最近一次收到的前台客户端状态。
    /// </summary>
    public string ClientState
    {
        get
        {
            lock (_sync)
            {
                return _clientState;
            }
        }
    }

    /// <summary>
    /// 后台服务循环入口。
    /// 这里会持续监听前台客户端的连接，并维护最新会话、待发送实时事件的补发和客户端状态读取。
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            using var server = _secureChannel.CreateServer("TorraVanGamePlatform.BackgroundService.Events");
            await server.WaitForConnectionAsync(cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
            // Authentication runs outside the try block below, so an exception here ends RunAsync
            // instead of waiting for another client.
            var session = await _secureChannel.AuthenticateServerAsync(
                    "TorraVanGamePlatform.BackgroundService.Events",
                    server,
                    cancellationToken)
                .ConfigureAwait(false);

            lock (_sync)
            {
                _session = session;
                // A new client must report "ready" again before events are pushed directly.
                _clientState = "starting";
                // Release is skipped when a signal is already pending, since releasing past the
                // maximum of one would throw SemaphoreFullException.
                if (_clientConnectedSignal.CurrentCount == 0)
                {
                    _clientConnectedSignal.Release();
                }
            }

            try
            {
                using var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var flushTask = FlushPendingMessagesAsync(session, linkedCancellationSource.Token);
                var readTask = ReadLoopAsync(session, linkedCancellationSource.Token);
                // The session ends when either loop ends: the read loop on a null message, or
                // either loop on a send or receive error.
                await Task.WhenAny(flushTask, readTask).ConfigureAwait(false);
                // 前台会话一旦结束，当前后台实例的“客户端状态读取”和“待发送事件补发”也应一起退出，
                // 避免上一次连接残留的读写协程抢占下一次重连建立的同一根会话。
                linkedCancellationSource.Cancel();
                // The other loop is awaited with cancellation swallowed; any other exception
                // reaches the empty catch below and the server waits for a new connection.
                await Task.WhenAll(
                        IgnoreCancellation(flushTask),
                        IgnoreCancellation(readTask))
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
            }
            finally
            {
                lock (_sync)
                {
                    // PublishAsync may already have cleared the session after a failed send; the
                    // check clears only the session this pass owns.
                    if (ReferenceEquals(_session, session))
                    {
                        _session = null;
                    }

                    _clientState = "starting";
                }
            }
        }
    }

    /// <summary>
    /// Lets a loop stopped by the linked cancellation finish quietly while other exceptions still
    /// propagate.
    /// </summary>
    private static async Task IgnoreCancellation(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// 向前台客户端推送一条实时事件。
    /// 如果当前前台客户端没连上，这里会先把消息放进后台队列，等它重连后再补发。
    /// </summary>
    public async Task PublishAsync(RealtimeEnvelope envelope, CancellationToken cancellationToken)
    {
        // Until the client reports "ready", and while older messages wait in the queue, publishing
        // only queues, so messages are delivered in order by the flush loop.
        if (!CanDeliverImmediately() || !_pendingMessages.IsEmpty)
        {
            EnqueuePending(envelope);
            return;
        }

        LocalIpcSecureSession? session;
        lock (_sync)
        {
            session = _session;
        }

        // The session can drop between the readiness check and this read, so the event is queued
        // instead of lost.
        if (session is null)
        {
            EnqueuePending(envelope);
            return;
        }

        try
        {
            await session.SendServerToClientAsync(
                    new ClientBridgeMessage
                    {
                        Kind = "event",
                        Event = envelope,
                        MessageId = envelope.MessageId
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // 这里只流式发送实时事件，不等待前台逐条确认。
            // 所以这里发送失败后只需要回退到待补发队列，等前台重连后补发即可。
            EnqueuePending(envelope);
            // Clearing the session makes CanDeliverImmediately false, so later publishes queue and
            // the flush loop idles.
            lock (_sync)
            {
                if (ReferenceEquals(_session, session))
                {
                    _session = null;
                }
            }
        }
    }

    /// <summary>
    /// 等待前台客户端连入 IPC 通道，超时后返回当前是否已连接。
    /// </summary>
    public async Task<bool> WaitForClientConnectionAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (IsClientConnected)
        {
            return true;
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            // A signal left by a client that has since gone is used up and the wait goes on.
            while (!IsClientConnected)
            {
                await _clientConnectedSignal.WaitAsync(timeoutSource.Token).ConfigureAwait(false);
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // Both the timeout and caller cancellation land here, so the method returns the
            // current state instead of throwing.
            return IsClientConnected;
        }
    }

    /// <summary>
    /// 只有前台客户端已经连接且握手状态已经成功进入 ready 时，才允许把实时消息直接推过去。
    /// 这一步很关键，可以避免前台还在初始化本地配置或窗口状态时，就抢先接收运行态消息。
    /// </summary>
    private bool CanDeliverImmediately()
    {
        lock (_sync)
        {
            return _session is not null && string.Equals(_clientState, "ready", StringComparison.OrdinalIgnoreCase);
        }
    }

    private async Task FlushPendingMessagesAsync(LocalIpcSecureSession session, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            if (!CanDeliverImmediately())
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Each event is peeked, sent, and only then removed, so a failed send leaves it at the
            // head and the exception ends the session.
            while (_pendingMessages.TryPeek(out var envelope))
            {
                await session.SendServerToClientAsync(
                        new ClientBridgeMessage
                        {
                            Kind = "event",
                            Event = envelope,
                            MessageId = envelope.MessageId
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
                // This loop is the only place in the class that dequeues, so the entry removed is
                // the one just sent.
                _pendingMessages.TryDequeue(out _);
                PersistPendingQueue();
            }

            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ReadLoopAsync(LocalIpcSecureSession session, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var message = await session.ReceiveFromClientAsync<ClientBridgeMessage>(cancellationToken).ConfigureAwait(false);
            // A null message ends the read loop, which RunAsync treats as the end of the session.
            if (message is null)
            {
                break;
            }

            // Messages of any other kind are read and dropped.
            if (string.Equals(message.Kind, "status", StringComparison.OrdinalIgnoreCase))
            {
                lock (_sync)
                {
                    // The state is stored as sent; only a value equal to "ready", ignoring case,
                    // enables direct delivery.
                    _clientState = message.State;
                }

                // 当前版本的链路是纯单向流式状态通知：
                // 前台客户端只需要把最近一次状态快照更新到后台内存里，不再需要额外返回 ack 类型消息。
                continue;
            }
        }
    }

    private void EnqueuePending(RealtimeEnvelope envelope)
    {
        _pendingMessages.Enqueue(envelope);
        PersistPendingQueue();
    }

    private void PersistPendingQueue()
    {
        // Saves a snapshot of the whole queue each time, not just the change.
        _pendingEventStore.Save(_pendingMessages.ToArray());
    }
}
