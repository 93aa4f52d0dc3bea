/*
 * Repairs the managed files that an earlier verification flagged, then verifies the installation
 * again. Manifest entries and issue paths are both normalized to backslash-separated relative
 * form, so matching does not depend on slash style or letter case. Only issue paths that match a
 * manifest entry, other than the record's save path, are passed to the installation service. The
 * returned result carries either the original verification, when nothing was attempted, or the
 * fresh one.
 */
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.Transfers;

namespace TorraVan.Client.Services.Integrity;

public sealed class GameIntegrityRepairService
{
    private readonly GameInstallationService _gameInstallationService;
    private readonly GameIntegrityService _integrityService;

    public GameIntegrityRepairService(
        GameInstallationService? gameInstallationService = null,
        GameIntegrityService? integrityService = null)
    {
        _gameInstallationService = gameInstallationService ?? new GameInstallationService();
        _integrityService = integrityService ?? new GameIntegrityService();
    }

    public async Task<GameIntegrityRepairResult> RepairIssuesAsync(
        ApiClient api,
        InstalledGameRecord record,
        ReleaseIntegrityContext context,
        GameIntegrityVerificationResult verificationResult,
        Action<string, int, string>? progress = null,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
    {
        // Repair needs both a verification that reported issues and a manifest to fetch files
        // from; otherwise the input verification is handed back unchanged.
        if (verificationResult.Status != GameIntegrityVerificationStatus.IssuesFound || context.Manifest is null)
        {
            return new GameIntegrityRepairResult
            {
                Attempted = false,
                Succeeded = false,
                TargetFileCount = 0,
                Message = "当前没有可执行修复的受管文件异常。",
                VerificationAfter = verificationResult,
            };
        }

        // Entries whose path normalizes to empty are dropped. ToDictionary throws if two entries
        // normalize to the same path, compared case-insensitively.
        var manifestEntries = context.Manifest.GetManagedEntries()
            .Select(entry => new
            {
                Entry = entry,
                RelativePath = NormalizeManagedRelativePath(entry.Path),
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.RelativePath))
            .ToDictionary(
                item => item.RelativePath,
                item => item.Entry,
                StringComparer.OrdinalIgnoreCase);

        // The save location is excluded so that repair never restores files there from the
        // manifest.
        var saveRelativePath = SavePathResolver.NormalizeRelativePath(record.SavePath);
        if (!string.IsNullOrWhiteSpace(saveRelativePath))
        {
            manifestEntries.Remove(saveRelativePath);
        }

        // An issue path counts only if it survives normalization and names a remaining manifest
        // entry. Duplicates that differ only in case collapse to one.
        var repairablePaths = verificationResult.Issues
            .Select(issue => NormalizeManagedRelativePath(issue.RelativePath))
            .Where(path => !string.IsNullOrWhiteSpace(path) && manifestEntries.ContainsKey(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (repairablePaths.Count == 0)
        {
            return new GameIntegrityRepairResult
            {
                Attempted = false,
                Succeeded = false,
                TargetFileCount = 0,
                Message = "发现了异常，但没有可根据文件清单自动修复的受管文件。",
                VerificationAfter = verificationResult,
            };
        }

        // The file set passed here is exactly the filtered list, and its count becomes
        // TargetFileCount.
        await _gameInstallationService.RepairManagedFilesAsync(
            api,
            record,
            context.Manifest,
            repairablePaths,
            progress,
            (_, _) => false,
            executionController,
            cancellationToken).ConfigureAwait(false);

        progress?.Invoke("verify", 100, "修复完成，正在复核受管文件完整性…");
        // Success depends on this second check, not on the repair call itself, so partly repaired
        // files show up as remaining issues.
        var verificationAfter = await _integrityService.VerifyAgainstContextAsync(
            record,
            context,
            null,
            cancellationToken).ConfigureAwait(false);

        return new GameIntegrityRepairResult
        {
            Attempted = true,
            Succeeded = verificationAfter.IsClean,
            TargetFileCount = repairablePaths.Count,
            Message = verificationAfter.IsClean
                ? $"已修复 {repairablePaths.Count} 个受管文件，并通过复核。"
                : $"已尝试修复 {repairablePaths.Count} 个受管文件，但复核仍发现 {verificationAfter.Issues.Count} 个异常。",
            VerificationAfter = verificationAfter,
        };
    }

    /// <summary>
    /// Turns a path into trimmed, backslash-joined segments, or empty if it is rooted or climbs
    /// out. For example, " Data/Maps//a.pak " gives "Data\Maps\a.pak", while "../x" and "/x" give
    /// empty.
    /// </summary>
    private static string NormalizeManagedRelativePath(string? path)
    {
        var normalized = (path ?? string.Empty).Trim().Replace('/', '\\');
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized) || normalized.StartsWith("\\", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var segments = normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        // Any "." or ".." segment rejects the whole path rather than being resolved.
        if (segments.Length == 0 || segments.Any(part => part is "." or ".."))
        {
            return string.Empty;
        }

        return string.Join('\\', segments);
    }
}
