/*
 * Catalog, developer and library shapes. InstalledGameRecord is the local library record, and
 * UserGameLibraryEntrySyncItem and UserGameLibraryEntryRecord carry the same fields to and from
 * the server, with the release and version renamed installed_release_id and installed_version.
 * TrackGamePlaySessionRequest wraps an InstalledGameRecord for the IPC call. Several types are
 * bare shapes with one field or none.
 */
using System.Text.Json.Serialization;

namespace TorraVan.Client.Core.Models;

public sealed class CategoryInfo
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;
}

public sealed class GameSummary
{
    public int Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// category_id, owner_user_id and current_release_id are nullable, so a JSON null reads as null
    /// rather than as id 0.
    /// </summary>
    [JsonPropertyName("category_id")]
    public int? CategoryId { get; set; }

    [JsonPropertyName("is_visible")]
    public bool IsVisible { get; set; }

    [JsonPropertyName("owner_user_id")]
    public int? OwnerUserId { get; set; }

    [JsonPropertyName("current_release_id")]
    public int? CurrentReleaseId { get; set; }

    [JsonPropertyName("download_count")]
    public long DownloadCount { get; set; }

    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; set; } = string.Empty;
}

public sealed class DeveloperProfileSummary
{
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Nullable here, unlike UserProfile.Signature, so callers must handle a null signature.
    /// </summary>
    public string? Signature { get; set; }

    public string Gender { get; set; } = string.Empty;

    [JsonPropertyName("published_game_count")]
    public int PublishedGameCount { get; set; }

    [JsonPropertyName("is_following")]
    public bool IsFollowing { get; set; }
}

public sealed class FollowedDeveloperRecord
{
    /// <summary>The followed developer's user id (the one unfollow takes).</summary>
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("developer_username")]
    public string DeveloperUsername { get; set; } = string.Empty;
}

/// <summary>
/// A game installed in the local library. It is stored in the local index and crosses the IPC to
/// the background service, so it round-trips through default JSON options.
/// </summary>
public sealed class InstalledGameRecord
{
    /// <summary>
    /// Every property has an explicit JSON name, which overrides any naming policy, so the record
    /// reads back the same on both sides of the IPC.
    /// </summary>
    [JsonPropertyName("game_id")]
    public int GameId { get; set; }

    [JsonPropertyName("release_id")]
    public int ReleaseId { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("entry_executable")]
    public string EntryExecutable { get; set; } = string.Empty;

    [JsonPropertyName("install_dir")]
    public string InstallDir { get; set; } = string.Empty;

    [JsonPropertyName("executable_path")]
    public string ExecutablePath { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so null stays distinct from an empty path when the record round-trips.
    /// </summary>
    [JsonPropertyName("save_path")]
    public string? SavePath { get; set; }

    /// <summary>
    /// Non-null here and in the sync item, but nullable in UserGameLibraryEntryRecord, so a server
    /// entry can come back with no hash.
    /// </summary>
    [JsonPropertyName("package_sha256")]
    public string PackageSha256 { get; set; } = string.Empty;

    [JsonPropertyName("installed_at")]
    public string InstalledAt { get; set; } = string.Empty;
}

/// <summary>One entry of the library index sent to PUT /games/library-index/mine.</summary>
public sealed class UserGameLibraryEntrySyncItem
{
    /// <summary>
    /// Mirrors InstalledGameRecord field for field, except that ReleaseId and Version must be
    /// copied into InstalledReleaseId and InstalledVersion.
    /// </summary>
    [JsonPropertyName("game_id")]
    public int GameId { get; set; }

    [JsonPropertyName("installed_release_id")]
    public int InstalledReleaseId { get; set; }

    [JsonPropertyName("installed_version")]
    public string InstalledVersion { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("entry_executable")]
    public string EntryExecutable { get; set; } = string.Empty;

    [JsonPropertyName("install_dir")]
    public string InstallDir { get; set; } = string.Empty;

    [JsonPropertyName("executable_path")]
    public string ExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("save_path")]
    public string? SavePath { get; set; }

    [JsonPropertyName("package_sha256")]
    public string PackageSha256 { get; set; } = string.Empty;

    [JsonPropertyName("installed_at")]
    public string InstalledAt { get; set; } = string.Empty;
}

/// <summary>The server copy of one library-index entry.</summary>
public sealed class UserGameLibraryEntryRecord
{
    [JsonPropertyName("game_id")]
    public int GameId { get; set; }

    [JsonPropertyName("installed_release_id")]
    public int InstalledReleaseId { get; set; }

    [JsonPropertyName("installed_version")]
    public string InstalledVersion { get; set; } = string.Empty;

    /// <summary>
    /// Title has no JsonPropertyName, unlike its neighbours, so its wire name depends on the
    /// serializer's naming policy and case handling.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("entry_executable")]
    public string EntryExecutable { get; set; } = string.Empty;

    [JsonPropertyName("install_dir")]
    public string InstallDir { get; set; } = string.Empty;

    [JsonPropertyName("executable_path")]
    public string ExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("save_path")]
    public string? SavePath { get; set; }

    [JsonPropertyName("package_sha256")]
    public string? PackageSha256 { get; set; }

    [JsonPropertyName("installed_at")]
    public string InstalledAt { get; set; } = string.Empty;
}

/// <summary>IPC request asking the background service to launch a game and track its session.</summary>
public sealed class TrackGamePlaySessionRequest
{
    /// <summary>
    /// Nullable, so a request without a record still deserialises, and the receiver must check it.
    /// </summary>
    [JsonPropertyName("record")]
    public InstalledGameRecord? Record { get; set; }
}

public sealed class GamePlaySessionRecord
{
    /// <summary>
    /// Only the created session's id is mapped, and System.Text.Json skips the other response
    /// fields.
    /// </summary>
    public int Id { get; set; }
}

/// <summary>
/// Declares no properties, so deserialising into it reads nothing from the response body.
/// </summary>
public sealed class GamePlayStatsRecord
{
}
