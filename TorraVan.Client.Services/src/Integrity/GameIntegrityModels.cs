using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Services.Integrity;

/// <summary>
/// The verifier reports Corrupted and the repair service waits for IssuesFound: one value.
/// </summary>
public enum GameIntegrityVerificationStatus
{
    Verified,
    Skipped,
    Unsupported,
    NotInstalled,
    Corrupted,
    IssuesFound = Corrupted,
}

/// <summary>
/// Integrity info and file manifest of one installed release (Manifest is null without one).
/// </summary>
public sealed class ReleaseIntegrityContext
{
    public ReleaseIntegrityInfo IntegrityInfo { get; set; } = new();

    public PackageManifest? Manifest { get; set; }
}

public sealed class GameIntegrityIssue
{
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>invalid_manifest_entry, missing, size_mismatch or hash_mismatch.</summary>
    public string Kind { get; set; } = string.Empty;

    public long ExpectedSize { get; set; }

    public long? ActualSize { get; set; }

    public string ExpectedSha256 { get; set; } = string.Empty;

    public string? ActualSha256 { get; set; }

    public string Message { get; set; } = string.Empty;
}

public sealed class GameIntegrityVerificationResult
{
    public int GameId { get; set; }

    public int ReleaseId { get; set; }

    public string Version { get; set; } = string.Empty;

    public bool AllowFileModifications { get; set; }

    public GameIntegrityVerificationStatus Status { get; set; }

    public string Message { get; set; } = string.Empty;

    public List<GameIntegrityIssue> Issues { get; set; } = new();

    public int CheckedFileCount { get; set; }

    public bool IsClean => Status == GameIntegrityVerificationStatus.Verified && Issues.Count == 0;
}

public sealed class GameIntegrityRepairResult
{
    public bool Attempted { get; set; }

    public bool Succeeded { get; set; }

    public int TargetFileCount { get; set; }

    public string Message { get; set; } = string.Empty;

    public GameIntegrityVerificationResult VerificationAfter { get; set; } = new();
}
