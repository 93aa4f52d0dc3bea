using System.Text.Json;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Storage;

namespace TorraVan.Client.Services.Realtime;

/// <summary>
/// 本地实时转发端尚未送达前台客户端的事件队列，整体覆盖写入磁盘，后台服务重启后按原顺序恢复。
/// </summary>
public sealed class RealtimePendingEventStore
{
    private readonly string _filePath;
    private readonly object _sync = new();

    public RealtimePendingEventStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(AppPaths.StateRoot, "realtime-bridge-pending.json");
    }

    /// <summary>
    /// 文件缺失或损坏时返回空列表，从不抛出。
    /// </summary>
    public List<RealtimeEnvelope> Load()
    {
        lock (_sync)
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return new List<RealtimeEnvelope>();
                }

                return (JsonSerializer.Deserialize<List<RealtimeEnvelope>>(File.ReadAllText(_filePath)) ?? new List<RealtimeEnvelope>())
                    .Where(item => item is not null)
                    .ToList();
            }
            catch
            {
                return new List<RealtimeEnvelope>();
            }
        }
    }

    /// <summary>
    /// 用给定快照整体替换存储：先写临时文件再替换，避免中途崩溃留下半个文件。
    /// </summary>
    public void Save(IReadOnlyCollection<RealtimeEnvelope> envelopes)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var tempPath = _filePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(envelopes));
            if (File.Exists(_filePath))
            {
                File.Replace(tempPath, _filePath, null);
            }
            else
            {
                File.Move(tempPath, _filePath);
            }
        }
    }
}
