/*
 * Cloud save metadata. CloudSaveUploadResponse nests the stored record and reports whether it
 * replaced an existing one.
 */
using System.Text.Json.Serialization;

namespace TorraVan.Client.Core.Models;

public sealed class CloudSaveRecord
{
    /// <summary>
    /// The hash, format and timestamp are nullable, while ArchiveSha256 defaults to empty when
    /// absent.
    /// </summary>
    [JsonPropertyName("save_content_hash")]
    public string? SaveContentHash { get; set; }

    [JsonPropertyName("archive_format")]
    public string? ArchiveFormat { get; set; }

    [JsonPropertyName("archive_size_bytes")]
    public long ArchiveSizeBytes { get; set; }

    [JsonPropertyName("archive_sha256")]
    public string ArchiveSha256 { get; set; } = string.Empty;

    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; set; }
}

public sealed class CloudSaveUploadResponse
{
    [JsonPropertyName("cloud_save")]
    public CloudSaveRecord CloudSave { get; set; } = new();

    [JsonPropertyName("replaced_existing")]
    public bool ReplacedExisting { get; set; }
}
