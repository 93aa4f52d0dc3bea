using System.Text.Json.Serialization;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Storage;

namespace TorraVan.Client.Services.CloudSaves;

/// <summary>
/// A cloud-save upload due after a play session: made by the service, run by the client with its own login.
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
/// The shared queue file of pending cloud-save uploads, deduplicated by TaskId.
/// </summary>
public sealed class PendingCloudSaveTaskStore : PendingItemStore<CloudSaveUploadTaskRequest>
{
    public PendingCloudSaveTaskStore(string? filePath = null)
        : base(filePath, AppPaths.PendingCloudSaveTasksFilePath, item => item.TaskId)
    {
    }

    public void Enqueue(CloudSaveUploadTaskRequest request)
        => Update(tasks =>
        {
            tasks.RemoveAll(item => HasId(item, request.TaskId));
            tasks.Add(request);
        });
}
