/*
 * JSON shapes for the server's upload endpoints: chunk descriptors and the prepare answer listing
 * chunks still missing, upload-session creation, status and finalize answers, and records for
 * upload permissions, submissions and background tasks. Properties with JsonPropertyName bind to
 * those snake_case keys. Properties without the attribute bind by their own name, under whatever
 * serializer options the caller passes. Strings default to empty and lists to new lists, so a key
 * missing from the body reads as an empty value rather than null. Only the fields marked nullable
 * can come back as null.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TorraVan.Client.Core.Models;

/// <summary>A content-addressed chunk: raw file bytes, gzip-compressed, keyed by the raw SHA-256.</summary>
public sealed class ChunkContentDescriptor
{
    /// <summary>
    /// Hash of the bytes before compression, which is the key the chunk is addressed by.
    /// </summary>
    [JsonPropertyName("raw_sha256")]
    public string RawSha256 { get; set; } = string.Empty;

    [JsonPropertyName("raw_size")]
    public int RawSize { get; set; }

    /// <summary>
    /// Names the codec applied to the raw bytes. Together with the two compressed fields it
    /// describes the bytes as transmitted, while RawSha256 and RawSize describe the content after
    /// decompression.
    /// </summary>
    [JsonPropertyName("compression")]
    public string Compression { get; set; } = string.Empty;

    [JsonPropertyName("compressed_sha256")]
    public string CompressedSha256 { get; set; } = string.Empty;

    [JsonPropertyName("compressed_size")]
    public int CompressedSize { get; set; }
}

public sealed class ChunkContentPrepareResponse
{
    /// <summary>
    /// Keys of chunks reported as absent. The default empty list also covers an answer that omits
    /// the key.
    /// </summary>
    [JsonPropertyName("missing_chunks")]
    public List<string> MissingChunks { get; set; } = new();

    [JsonPropertyName("manifest_upload_required")]
    public bool ManifestUploadRequired { get; set; }
}

/// <summary>
/// This type and the other empty response types have no members, so deserializing keeps nothing
/// from the body; they only give each call a typed result.
/// </summary>
public sealed class ChunkContentUploadResponse
{
}

public sealed class ChunkManifestUploadResponse
{
}

public sealed class UploadSessionCreateResponse
{
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// The chunk length in bytes that the session works with. It is an int, so a single chunk is
    /// limited to the int range.
    /// </summary>
    [JsonPropertyName("chunk_size_bytes")]
    public int ChunkSizeBytes { get; set; }
}

public sealed class UploadSessionStatusResponse
{
    /// <summary>
    /// Chunks already received in the session, given as int positions rather than hashes.
    /// </summary>
    [JsonPropertyName("received_chunks")]
    public List<int> ReceivedChunks { get; set; } = new();

    [JsonPropertyName("chunk_size_bytes")]
    public int ChunkSizeBytes { get; set; }
}

public sealed class UploadSessionChunkResponse
{
}

public sealed class UploadSessionFinalizeResponse
{
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = string.Empty;
}

public sealed class UploadPermissionRecord
{
    public int Id { get; set; }

    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("game_name")]
    public string GameName { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Null when no review comment was returned.
    /// </summary>
    [JsonPropertyName("review_comment")]
    public string? ReviewComment { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;
}

public sealed class SubmissionRecord
{
    public int Id { get; set; }

    [JsonPropertyName("owner_user_id")]
    public int OwnerUserId { get; set; }

    /// <summary>
    /// Null when the submission is not linked to a game.
    /// </summary>
    [JsonPropertyName("game_id")]
    public int? GameId { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("entry_executable")]
    public string EntryExecutable { get; set; } = string.Empty;

    [JsonPropertyName("package_original_name")]
    public string? PackageOriginalName { get; set; }

    /// <summary>
    /// Nullable long, so package sizes beyond the int range fit and an absent package reads as
    /// null.
    /// </summary>
    [JsonPropertyName("package_size_bytes")]
    public long? PackageSizeBytes { get; set; }

    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("review_comment")]
    public string? ReviewComment { get; set; }

    public string? Notes { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>A server-side background task created from an upload.</summary>
public sealed class UploadTaskRecord
{
    public int Id { get; set; }

    [JsonPropertyName("task_type")]
    public string TaskType { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("owner_user_id")]
    public int OwnerUserId { get; set; }

    [JsonPropertyName("package_original_name")]
    public string PackageOriginalName { get; set; } = string.Empty;

    [JsonPropertyName("package_size_bytes")]
    public long PackageSizeBytes { get; set; }

    [JsonPropertyName("status_detail")]
    public string StatusDetail { get; set; } = string.Empty;

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;

    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; set; } = string.Empty;

    /// <summary>
    /// Kept as an untyped JsonObject, so callers must read the fields they need themselves; it is
    /// null when the body has no result.
    /// </summary>
    public JsonObject? Result { get; set; }
}
