using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Storage;

namespace TorraVan.Client.Services.Realtime;

/// <summary>
/// 客户端不在线时，后台服务收到的实时事件先写入这里；客户端启动后按顺序读取并逐条移除。
/// 两个进程共用同一个文件，按 MessageId 去重，保持写入顺序。
/// </summary>
public sealed class PendingClientRealtimeEventStore
{
    private readonly string _filePath;

    public PendingClientRealtimeEventStore(string? filePath = null)
    {
        _filePath = string.IsNullOrWhiteSpace(filePath) ? AppPaths.PendingClientEventsFilePath : filePath!;
    }

    public List<RealtimeEnvelope> Load()
        => StateFileStore.Read<List<RealtimeEnvelope>>(_filePath) ?? new List<RealtimeEnvelope>();

    public void Enqueue(RealtimeEnvelope envelope)
        => StateFileStore.Update<List<RealtimeEnvelope>>(_filePath, existing =>
        {
            var events = existing ?? new List<RealtimeEnvelope>();
            if (string.IsNullOrWhiteSpace(envelope.MessageId)
                || !events.Any(item => string.Equals(item.MessageId, envelope.MessageId, StringComparison.Ordinal)))
            {
                events.Add(envelope);
            }

            return events;
        });

    /// <summary>
    /// 移除指定 id 的事件；不存在时什么也不做，可以重复调用。
    /// </summary>
    public void Remove(string messageId)
        => StateFileStore.Update<List<RealtimeEnvelope>>(_filePath, existing =>
        {
            var events = existing ?? new List<RealtimeEnvelope>();
            events.RemoveAll(item => string.Equals(item.MessageId, messageId, StringComparison.Ordinal));
            return events;
        });
}
