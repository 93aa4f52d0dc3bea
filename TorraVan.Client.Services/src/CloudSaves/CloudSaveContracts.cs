/*
 * Immutable result records carry a string status plus payload for cloud save sync decisions,
 * uploads and restores. Each record exposes a case-insensitive check against one fixed status
 * word, and static factories that fill the unused fields with null or empty strings.
 */
namespace TorraVan.Client.Services.CloudSaves;

using TorraVan.Client.Core.Models;

public sealed record CloudSaveSyncDecision(
    string Status,
    CloudSaveRecord? Remote,
    string LocalHash)
{
    public bool HasConflict => string.Equals(Status, "conflict", StringComparison.OrdinalIgnoreCase);

    public bool ShouldRestoreRemote => string.Equals(Status, "restore_remote", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The caller's reason becomes Status, so a skip reads as neither conflict nor restore unless
    /// the reason text equals one of those words.
    /// </summary>
    public static CloudSaveSyncDecision Skip(string reason) => new(reason, null, string.Empty);

    public static CloudSaveSyncDecision RestoreRemote(CloudSaveRecord remote) => new("restore_remote", remote, string.Empty);

    /// <summary>
    /// A null local hash is stored as an empty string.
    /// </summary>
    public static CloudSaveSyncDecision Conflict(CloudSaveRecord remote, string localHash) => new("conflict", remote, localHash ?? string.Empty);
}

public sealed record CloudSaveUploadResult(
    string Status,
    string SaveContentHash,
    CloudSaveRecord? CloudSave)
{
    public bool Uploaded => string.Equals(Status, "uploaded", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The reason becomes Status, so Uploaded stays false unless the reason is "uploaded".
    /// </summary>
    public static CloudSaveUploadResult Skip(string reason) => new(reason, string.Empty, null);

    public static CloudSaveUploadResult Success(string saveContentHash, CloudSaveRecord cloudSave) => new("uploaded", saveContentHash, cloudSave);
}

public sealed record CloudSaveRestoreResult(
    string Status,
    string SaveContentHash,
    string Message)
{
    public bool Restored => string.Equals(Status, "restored", StringComparison.OrdinalIgnoreCase);

    public static CloudSaveRestoreResult Success(string saveContentHash) => new("restored", saveContentHash, string.Empty);

    /// <summary>
    /// Status is passed through as given, and a null message becomes an empty string.
    /// </summary>
    public static CloudSaveRestoreResult Fail(string status, string message) => new(status, string.Empty, message ?? string.Empty);
}
