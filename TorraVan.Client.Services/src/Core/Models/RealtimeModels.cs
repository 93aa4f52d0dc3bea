/*
 * Realtime event shapes. RealtimeEnvelope wraps one typed event under a type string and a
 * message_id. Envelopes arrive in RealtimePendingResponse lists, and ClientBridgeMessage can carry
 * one across the local bridge. The remaining classes are payload shapes, one for each kind of
 * event.
 */
using System.Text.Json.Serialization;

namespace TorraVan.Client.Core.Models;

/// <summary>
/// A realtime event from the server (WebSocket or GET /realtime/pending), or one made locally by
/// the background service. Payload holds a typed event locally and a JsonElement once read back.
/// </summary>
public sealed class RealtimeEnvelope
{
    [JsonPropertyName("message_id")]
    public string MessageId { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a reader must handle an envelope with no type before it picks a payload class.
    /// </summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>
    /// Because this is typed object, System.Text.Json writes the runtime type's properties, so a
    /// locally built envelope carries the event's full fields, and readers pick the target class by
    /// Type.
    /// </summary>
    [JsonPropertyName("payload")]
    public object? Payload { get; set; }
}

public sealed class RealtimePendingResponse
{
    public List<RealtimeEnvelope> Events { get; set; } = new();
}

public sealed class RealtimeAckResponse
{
}

/// <summary>
/// A message on the local bridge between the background service and the client: "event" carries
/// a realtime envelope to the client, "status" carries the client's state to the service.
/// </summary>
public sealed class ClientBridgeMessage
{
    /// <summary>
    /// Kind, Event and State have no JsonPropertyName, unlike MessageId, so their wire names follow
    /// the bridge's serializer options.
    /// </summary>
    public string Kind { get; set; } = string.Empty;

    public RealtimeEnvelope? Event { get; set; }

    [JsonPropertyName("message_id")]
    public string MessageId { get; set; } = string.Empty;

    public string State { get; set; } = string.Empty;
}

public sealed class ClientNotificationEvent
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// A plain string, not the NotificationMode enum, so the reader must match it to the enum's
    /// names.
    /// </summary>
    [JsonPropertyName("notification_mode")]
    public string NotificationMode { get; set; } = string.Empty;
}

public sealed class GameReleasePublishedEvent
{
    [JsonPropertyName("game_id")]
    public int GameId { get; set; }

    [JsonPropertyName("release_id")]
    public int ReleaseId { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("developer_user_id")]
    public int DeveloperUserId { get; set; }

    [JsonPropertyName("developer_username")]
    public string DeveloperUsername { get; set; } = string.Empty;
}

public sealed class PlatformClientReleasePublishedEvent
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;
}

public sealed class UploadPermissionReviewedEvent
{
    [JsonPropertyName("game_name")]
    public string GameName { get; set; } = string.Empty;

    [JsonPropertyName("approved")]
    public bool Approved { get; set; }

    /// <summary>
    /// Nullable in both review events, so an approval or rejection can arrive without any comment.
    /// </summary>
    [JsonPropertyName("review_comment")]
    public string? ReviewComment { get; set; }
}

public sealed class SubmissionReviewedEvent
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("approved")]
    public bool Approved { get; set; }

    [JsonPropertyName("review_comment")]
    public string? ReviewComment { get; set; }
}

public sealed class FollowedDeveloperGamePublishedEvent
{
    [JsonPropertyName("developer_username")]
    public string DeveloperUsername { get; set; } = string.Empty;

    [JsonPropertyName("game_title")]
    public string GameTitle { get; set; } = string.Empty;
}

public sealed class UploadTaskUpdatedEvent
{
    /// <summary>
    /// Status and TaskType are free strings, and the nullable StatusDetail and ErrorMessage may
    /// both be absent.
    /// </summary>
    [JsonPropertyName("task_id")]
    public int TaskId { get; set; }

    [JsonPropertyName("task_type")]
    public string TaskType { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("status_detail")]
    public string? StatusDetail { get; set; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }
}
