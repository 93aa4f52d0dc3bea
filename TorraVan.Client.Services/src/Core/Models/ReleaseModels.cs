/*
 * Release shapes: the current release of a game, its integrity settings and history, update-check
 * requests and results, the client's own release, and the chunked package manifest. A manifest
 * lists directories and files, and each file is split into chunks by offset, with one chunking
 * block shared by all files.
 */
using System.Text.Json.Serialization;

namespace TorraVan.Client.Core.Models;

/// <summary>The current published release of a game (GET /games/{id}/release-info).</summary>
public sealed class ReleaseInfo
{
    [JsonPropertyName("game_id")]
    public int GameId { get; set; }

    [JsonPropertyName("release_id")]
    public int ReleaseId { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("entry_executable")]
    public string EntryExecutable { get; set; } = string.Empty;

    [JsonPropertyName("save_path")]
    public string? SavePath { get; set; }

    /// <summary>
    /// Both hashes are nullable, so a release may carry either hash, both or neither.
    /// </summary>
    [JsonPropertyName("package_manifest_sha256")]
    public string? PackageManifestSha256 { get; set; }

    [JsonPropertyName("package_sha256")]
    public string? PackageSha256 { get; set; }
}

public sealed class ReleaseIntegrityInfo
{
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("allow_file_modifications")]
    public bool AllowFileModifications { get; set; }

    [JsonPropertyName("package_manifest_sha256")]
    public string? PackageManifestSha256 { get; set; }
}

public sealed class GameReleaseHistoryItem
{
    public string Version { get; set; } = string.Empty;

    public string? Changelog { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;

    [JsonPropertyName("is_current")]
    public bool IsCurrent { get; set; }
}

public sealed class GameReleaseCheckRequestItem
{
    [JsonPropertyName("game_id")]
    public int GameId { get; set; }

    [JsonPropertyName("installed_release_id")]
    public int InstalledReleaseId { get; set; }
}

public sealed class GameReleaseCheckResult
{
    [JsonPropertyName("game_id")]
    public int GameId { get; set; }

    /// <summary>
    /// Nullable, so a result may name no latest release, and UpdateAvailable is a separate flag
    /// that is not derived from these fields.
    /// </summary>
    [JsonPropertyName("latest_release_id")]
    public int? LatestReleaseId { get; set; }

    [JsonPropertyName("latest_version")]
    public string? LatestVersion { get; set; }

    [JsonPropertyName("update_available")]
    public bool UpdateAvailable { get; set; }
}

public sealed class PlatformClientReleaseInfo
{
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// A long, so packages larger than the 2 GiB an int could count still fit.
    /// </summary>
    [JsonPropertyName("package_size_bytes")]
    public long PackageSizeBytes { get; set; }

    [JsonPropertyName("package_sha256")]
    public string PackageSha256 { get; set; } = string.Empty;
}

/// <summary>
/// Chunked package manifest (format version 2). Its serialised form is uploaded as manifest_json
/// and hashed, so the public properties and their order are the wire format.
/// </summary>
public sealed class PackageManifest
{
    [JsonPropertyName("manifest_format_version")]
    public int ManifestFormatVersion { get; set; }

    [JsonPropertyName("root_directory")]
    public string RootDirectory { get; set; } = string.Empty;

    [JsonPropertyName("generated_at")]
    public string GeneratedAt { get; set; } = string.Empty;

    [JsonPropertyName("directories")]
    public List<string> Directories { get; set; } = new();

    /// <summary>
    /// Nullable, so a manifest read without a chunking block yields null here, and callers must
    /// check it before using ChunkSize.
    /// </summary>
    [JsonPropertyName("chunking")]
    public PackageManifestChunkingInfo? Chunking { get; set; }

    [JsonPropertyName("files")]
    public List<PackageManifestEntry> Files { get; set; } = new();

    /// <summary>The file entries the platform manages (installs, verifies and repairs).</summary>
    public IEnumerable<PackageManifestEntry> GetManagedEntries()
        => (Files ?? new List<PackageManifestEntry>()).Where(entry => entry is not null);
}

public sealed class PackageManifestChunkingInfo
{
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = string.Empty;

    /// <summary>
    /// An int, like each chunk's RawSize, so one chunk holds at most int.MaxValue bytes, while file
    /// sizes and offsets are longs.
    /// </summary>
    [JsonPropertyName("chunk_size")]
    public int ChunkSize { get; set; }

    [JsonPropertyName("compression")]
    public string Compression { get; set; } = string.Empty;
}

public sealed class PackageManifestEntry
{
    /// <summary>
    /// Path and Sha256 are nullable. GetManagedEntries drops only null entries, not entries whose
    /// path is null, so callers still need to check the path.
    /// </summary>
    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    /// <summary>
    /// Defaults to an empty list, but a JSON null still sets it to null.
    /// </summary>
    [JsonPropertyName("chunks")]
    public List<PackageManifestFileChunk> Chunks { get; set; } = new();
}

public sealed class PackageManifestFileChunk
{
    /// <summary>
    /// A long, so a chunk can start beyond the 2 GiB an int could address.
    /// </summary>
    [JsonPropertyName("offset")]
    public long Offset { get; set; }

    [JsonPropertyName("raw_sha256")]
    public string RawSha256 { get; set; } = string.Empty;

    [JsonPropertyName("raw_size")]
    public int RawSize { get; set; }
}
