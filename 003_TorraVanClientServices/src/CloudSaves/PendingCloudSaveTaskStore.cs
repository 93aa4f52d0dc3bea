using System.Text.Json.Serialization;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Storage;

namespace TorraVan.Client.Services.CloudSaves;

/// <summary>
/// 一次游玩结束后待上传的云存档任务：由后台服务创建，由客户端用自己的登录状态执行。
/// </summary>
public sealed class CloudSaveUploadTaskRequest
{
    [JsonPropertyName("task_id")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("record")]
    public InstalledGameRecord Record { get; set; } = new();

    [JsonPropertyName("baseline_save_content_hash")]
    public string? BaselineSaveContentHash { get; set; }

    [JsonPropertyName("play_session_id")]
    public int? PlaySessionId { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>
/// 待上传云存档任务的共享队列文件，按 TaskId 去重。
/// </summary>
public sealed class PendingCloudSaveTaskStore
{
    private readonly string _filePath;

    public PendingCloudSaveTaskStore(string? filePath = null)
    {
        _filePath = string.IsNullOrWhiteSpace(filePath) ? AppPaths.PendingCloudSaveTasksFilePath : filePath!;
    }

    public List<CloudSaveUploadTaskRequest> Load()
        => StateFileStore.Read<List<CloudSaveUploadTaskRequest>>(_filePath) ?? new List<CloudSaveUploadTaskRequest>();

    public void Enqueue(CloudSaveUploadTaskRequest request)
        => StateFileStore.Update<List<CloudSaveUploadTaskRequest>>(_filePath, existing =>
        {
            var tasks = existing ?? new List<CloudSaveUploadTaskRequest>();
            tasks.RemoveAll(item => string.Equals(item.TaskId, request.TaskId, StringComparison.Ordinal));
            tasks.Add(request);
            return tasks;
        });

    /// <summary>
    /// 移除指定任务；不存在时什么也不做，可以重复调用。
    /// </summary>
    public void Remove(string taskId)
        => StateFileStore.Update<List<CloudSaveUploadTaskRequest>>(_filePath, existing =>
        {
            var tasks = existing ?? new List<CloudSaveUploadTaskRequest>();
            tasks.RemoveAll(item => string.Equals(item.TaskId, taskId, StringComparison.Ordinal));
            return tasks;
        });
}
