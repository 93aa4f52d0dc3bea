/*
 * Admin dashboard shapes: a stats summary and log-batch records. The detail type derives from the
 * list type, so both read the same fields.
 */
using System.Text.Json.Serialization;

namespace TorraVan.Client.Core.Models;

public sealed class StatsSummary
{
    [JsonPropertyName("total_users")]
    public int TotalUsers { get; set; }

    [JsonPropertyName("total_games")]
    public int TotalGames { get; set; }

    [JsonPropertyName("pending_upload_permission_requests")]
    public int PendingUploadPermissionRequests { get; set; }

    [JsonPropertyName("pending_submissions")]
    public int PendingSubmissions { get; set; }

    [JsonPropertyName("total_client_log_batches")]
    public int TotalClientLogBatches { get; set; }
}

/// <summary>
/// Left unsealed because ClientLogBatchDetailRecord inherits every field, so a field added here
/// appears in both the list shape and the detail shape.
/// </summary>
public class ClientLogBatchRecord
{
    public int Id { get; set; }

    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a JSON null or a missing user_id reads as null rather than as user 0.
    /// </summary>
    [JsonPropertyName("user_id")]
    public int? UserId { get; set; }

    [JsonPropertyName("username_snapshot")]
    public string UsernameSnapshot { get; set; } = string.Empty;

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; } = string.Empty;

    [JsonPropertyName("startup_status")]
    public string StartupStatus { get; set; } = string.Empty;

    [JsonPropertyName("source_ip")]
    public string SourceIp { get; set; } = string.Empty;

    /// <summary>
    /// The counts are plain ints, so a field missing from the JSON reads as 0 and cannot be told
    /// apart from a real zero.
    /// </summary>
    [JsonPropertyName("entry_count")]
    public int EntryCount { get; set; }

    [JsonPropertyName("warning_count")]
    public int WarningCount { get; set; }

    [JsonPropertyName("error_count")]
    public int ErrorCount { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>A single log batch (GET /admin/client-log-batches/{id}).</summary>
public sealed class ClientLogBatchDetailRecord : ClientLogBatchRecord
{
}
