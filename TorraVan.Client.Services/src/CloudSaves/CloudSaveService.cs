/*
 * Decides around a game session how a local save relates to the cloud copy, and moves save content
 * in either direction. Before launch it compares a content hash of the local save with the cloud
 * record's hash and returns a skip, restore or conflict decision without touching files. A restore
 * downloads the cloud archive into a fresh temp folder, checks the archive SHA-256 and then the
 * extracted content hash, and only then swaps the local save out with a rollback backup. After
 * play, the upload compares the current hash with a baseline the caller captured earlier (for
 * example from GetLocalSaveContentHash), archives and uploads a changed save, and deletes the
 * local archive afterwards.
 */
using System.Net;
using System.Security.Cryptography;
using TorraVan.Client.Core.Logging;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.Transfers;

namespace TorraVan.Client.Services.CloudSaves;

/// <summary>
/// Keeps no per-game state: each call resolves the save target from the record again, so one
/// instance can serve every game.
/// </summary>
public sealed class CloudSaveService
{
    private readonly SaveContentHashService _hashService;
    private readonly CloudSaveArchiveService _archiveService;
    private readonly ResumableDownloadService _downloadService;

    /// <summary>
    /// A null argument gets a default-constructed service, so callers can pass only the
    /// collaborators they want to replace.
    /// </summary>
    public CloudSaveService(
        SaveContentHashService? hashService = null,
        CloudSaveArchiveService? archiveService = null,
        ResumableDownloadService? downloadService = null)
    {
        _hashService = hashService ?? new SaveContentHashService();
        _archiveService = archiveService ?? new CloudSaveArchiveService();
        _downloadService = downloadService ?? new ResumableDownloadService();
    }

    /// <summary>
    /// Returns null when the record has no save target, otherwise whatever the hash service yields.
    /// The optional hashService replaces the injected one for this call only.
    /// </summary>
    public string? GetLocalSaveContentHash(InstalledGameRecord record, SaveContentHashService? hashService = null)
    {
        var saveTarget = SavePathResolver.ResolveSaveTarget(record);
        if (string.IsNullOrWhiteSpace(saveTarget))
        {
            return null;
        }

        return (hashService ?? _hashService).Compute(saveTarget);
    }

    /// <summary>
    /// Order of checks: no target gives Skip "save_path_missing"; no cloud record (null or HTTP
    /// 404) gives Skip "remote_missing"; a blank local hash gives RestoreRemote; equal hashes give
    /// Skip "already_synced"; anything else gives Conflict carrying the remote record and the local
    /// hash.
    /// </summary>
    public async Task<CloudSaveSyncDecision> PrepareBeforeLaunchAsync(
        ApiClient api,
        InstalledGameRecord record,
        ClientLogService? logService = null,
        CancellationToken cancellationToken = default)
    {
        var saveTarget = SavePathResolver.ResolveSaveTarget(record);
        if (string.IsNullOrWhiteSpace(saveTarget))
        {
            logService?.Info("cloud_save.before_launch.skipped", "启动前云存档检查已跳过：未配置存档路径。", new Dictionary<string, object?>
            {
                ["game_id"] = record.GameId,
                ["save_path"] = record.SavePath
            });

            return CloudSaveSyncDecision.Skip("save_path_missing");
        }

        // The local hash is computed before the network call. API failures other than a 404 are
        // not caught here and reach the caller.
        var localHash = _hashService.Compute(saveTarget);

        try
        {
            var remote = await api.GetCloudSaveAsync(record.GameId, cancellationToken).ConfigureAwait(false);
            if (remote is null)
            {
                logService?.Info("cloud_save.before_launch.skipped", "启动前云存档检查已跳过：云端暂无存档。", new Dictionary<string, object?>
                {
                    ["game_id"] = record.GameId,
                    ["save_target"] = saveTarget
                });

                return CloudSaveSyncDecision.Skip("remote_missing");
            }

            // Checked only after the remote lookup, so a save missing on both sides ends as a skip
            // rather than a restore.
            if (string.IsNullOrWhiteSpace(localHash))
            {
                logService?.Info("cloud_save.before_launch.local_missing", "检测到本地存档缺失且云端存在存档，准备直接恢复云端存档。", new Dictionary<string, object?>
                {
                    ["game_id"] = record.GameId,
                    ["remote_hash"] = remote.SaveContentHash
                });

                return CloudSaveSyncDecision.RestoreRemote(remote);
            }

            // The comparison ignores case, so hex hashes such as "AB12" and "ab12" count as equal.
            // localHash is not blank at this point, so the fallback to empty only matters for the
            // remote side.
            if (string.Equals(remote.SaveContentHash ?? string.Empty, localHash ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                logService?.Info("cloud_save.before_launch.skipped", "启动前云存档检查已跳过：本地与云端存档一致。", new Dictionary<string, object?>
                {
                    ["game_id"] = record.GameId,
                    ["save_target"] = saveTarget,
                    ["save_content_hash"] = localHash
                });

                return CloudSaveSyncDecision.Skip("already_synced");
            }

            logService?.Info("cloud_save.before_launch.conflict", "检测到本地存档与云端存档不一致，等待后续交互策略。", new Dictionary<string, object?>
            {
                ["game_id"] = record.GameId,
                ["local_hash"] = localHash,
                ["remote_hash"] = remote.SaveContentHash
            });

            return CloudSaveSyncDecision.Conflict(remote, localHash);
        }
        catch (ApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            logService?.Info("cloud_save.before_launch.skipped", "启动前云存档检查已跳过：云端暂无存档记录。", new Dictionary<string, object?>
            {
                ["game_id"] = record.GameId,
                ["save_target"] = saveTarget
            });

            return CloudSaveSyncDecision.Skip("remote_missing");
        }
    }

    /// <summary>
    /// Progress is reported as (stage, percent, detail): download until the downloader finishes,
    /// verify at 50, extract from 60 to 80, verify at 80, replace at 90 and 100.
    /// </summary>
    public async Task<CloudSaveRestoreResult> RestoreFromCloudAsync(
        ApiClient api,
        InstalledGameRecord record,
        CloudSaveRecord remote,
        Action<string, int, string>? progress = null,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
    {
        var saveTarget = SavePathResolver.ResolveSaveTarget(record);
        if (string.IsNullOrWhiteSpace(saveTarget))
        {
            return CloudSaveRestoreResult.Fail("save_path_missing", "未找到可恢复的本地存档路径。");
        }

        // A new Guid per call keeps concurrent or repeated restores of the same game in separate
        // folders; the "N" format writes 32 hex digits without hyphens.
        var tempRoot = Path.Combine(Path.GetTempPath(), "torravan-cloud-save-restore", $"{record.GameId}-{Guid.NewGuid():N}");
        // The extension comes from NormalizeArchiveFormat, so a format of ".ZIP" gives
        // "cloud-save.zip" and an unrecognised one gives "cloud-save.7z".
        var archivePath = Path.Combine(tempRoot, "cloud-save." + NormalizeArchiveFormat(remote.ArchiveFormat));
        var extractRoot = Path.Combine(tempRoot, "extract");
        var backupRoot = Path.Combine(tempRoot, "backup");
        Directory.CreateDirectory(tempRoot);
        Directory.CreateDirectory(extractRoot);
        Directory.CreateDirectory(backupRoot);

        try
        {
            progress?.Invoke("download", 0, "正在下载云存档压缩包…");
            // The first argument the downloader passes to the request lambda is ignored. The
            // expected size from the cloud record goes along with the request for progress
            // reporting.
            await _downloadService.DownloadToFileAsync(
                (_, ct) => api.DownloadCloudSaveAsync(record.GameId, ct),
                archivePath,
                remote.ArchiveSizeBytes,
                info => progress?.Invoke("download", info.Percent, info.Detail),
                executionController,
                cancellationToken).ConfigureAwait(false);

            progress?.Invoke("verify", 50, "正在校验云存档压缩包…");
            // A mismatch returns before anything is extracted or replaced; the finally block still
            // removes the temp folder.
            var archiveHash = await ComputeFileSha256Async(archivePath, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(archiveHash, remote.ArchiveSha256, StringComparison.OrdinalIgnoreCase))
            {
                return CloudSaveRestoreResult.Fail("archive_hash_mismatch", "云存档压缩包校验失败。");
            }

            progress?.Invoke("extract", 60, "正在解压云存档…");
            // Extraction progress is mapped into the 60–80 band with integer division: 50% reports
            // 70 and 100% reports 80.
            var extractedPath = _archiveService.ExtractArchive(
                archivePath,
                record,
                extractRoot,
                (percent, detail) => progress?.Invoke("extract", 60 + (percent / 5), detail));

            progress?.Invoke("verify", 80, "正在校验解压后的云存档内容…");
            // The extracted content is hashed with the same service that produced the hash sent on
            // upload, so the two values can be compared directly.
            var restoredHash = _hashService.Compute(extractedPath);
            if (!string.Equals(restoredHash ?? string.Empty, remote.SaveContentHash ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return CloudSaveRestoreResult.Fail("content_hash_mismatch", "云存档内容校验失败。");
            }

            progress?.Invoke("replace", 90, "正在备份并覆盖本地存档…");
            // This is the only step that changes the real save, and it runs only after both checks
            // have passed.
            ReplaceWithBackup(saveTarget, extractedPath, backupRoot);
            progress?.Invoke("replace", 100, "云存档已恢复到本地。");
            return CloudSaveRestoreResult.Success(restoredHash ?? string.Empty);
        }
        catch (Exception exception)
        {
            return CloudSaveRestoreResult.Fail("restore_failed", exception.Message);
        }
        finally
        {
            // The backup folder lives under tempRoot, so it is deleted together with the download
            // and extraction folders when the call ends.
            TryDeleteDirectory(tempRoot);
        }
    }

    /// <summary>
    /// Skips with "save_path_missing", "save_missing" (blank current hash) or "save_unchanged". A
    /// null baseline is compared as empty, so any non-blank current hash leads to an upload.
    /// </summary>
    public async Task<CloudSaveUploadResult> UploadAfterPlayAsync(
        ApiClient api,
        InstalledGameRecord record,
        string? baselineHash,
        ClientLogService? logService = null,
        Func<int, string, Task>? progress = null,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
    {
        var saveTarget = SavePathResolver.ResolveSaveTarget(record);
        if (string.IsNullOrWhiteSpace(saveTarget))
        {
            return CloudSaveUploadResult.Skip("save_path_missing");
        }

        var currentHash = _hashService.Compute(saveTarget);
        if (string.IsNullOrWhiteSpace(currentHash))
        {
            return CloudSaveUploadResult.Skip("save_missing");
        }

        if (string.Equals(currentHash, baselineHash ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            return CloudSaveUploadResult.Skip("save_unchanged");
        }

        // The archive is created outside the try, so a failure here leaves nothing for the finally
        // block to delete. Upload errors are not caught and reach the caller.
        var archivePath = _archiveService.CreateArchive(record, saveTarget);
        try
        {
            var response = await api.UploadCloudSaveAsync(
                record.GameId,
                archivePath,
                record.ReleaseId,
                currentHash,
                progress,
                executionController,
                cancellationToken).ConfigureAwait(false);
            logService?.Info("cloud_save.upload.succeeded", "客户端已上传云存档。", new Dictionary<string, object?>
            {
                ["game_id"] = record.GameId,
                ["release_id"] = record.ReleaseId,
                ["save_content_hash"] = currentHash,
                ["archive_sha256"] = response.CloudSave.ArchiveSha256,
                ["replaced_existing"] = response.ReplacedExisting
            });
            return CloudSaveUploadResult.Success(currentHash, response.CloudSave);
        }
        finally
        {
            TryDeleteFile(archivePath);
            // Also deletes the folder that holds the archive, recursively.
            TryDeleteDirectory(Path.GetDirectoryName(archivePath));
        }
    }

    /// <summary>
    /// A blank or absent path does nothing, and any exception during deletion is swallowed.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ignore cleanup failure
        }
    }

    /// <summary>
    /// Accepts null because Path.GetDirectoryName can return null. Deletes recursively and swallows
    /// any exception.
    /// </summary>
    private static void TryDeleteDirectory(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // ignore cleanup failure
        }
    }

    /// <summary>
    /// Moves the current save aside, then moves the extracted content into place. If any step
    /// after the backup throws, it removes whatever was put at the destination, moves the backup
    /// back and rethrows.
    /// </summary>
    private static void ReplaceWithBackup(string destinationPath, string extractedPath, string backupRoot)
    {
        var destinationIsFile = File.Exists(destinationPath);
        var destinationIsDirectory = Directory.Exists(destinationPath);
        // The backup keeps the destination's final name inside backupRoot; for example
        // ".../Saves/slot1" is backed up to "backupRoot/slot1".
        var backupPath = Path.Combine(backupRoot, Path.GetFileName(destinationPath));
        // Until the backup is whole the original is untouched, and a failure leaves it in place.
        var backupComplete = !destinationIsFile && !destinationIsDirectory;

        try
        {
            // Copying and then deleting, rather than moving, means backupComplete turns true only
            // once a full copy exists.
            if (destinationIsFile)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                File.Copy(destinationPath, backupPath, overwrite: true);
                backupComplete = true;
                File.Delete(destinationPath);
            }
            else if (destinationIsDirectory)
            {
                CopyDirectory(destinationPath, backupPath);
                backupComplete = true;
                Directory.Delete(destinationPath, recursive: true);
            }

            // Needed when the destination did not exist before, so its parent folder may be
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            if (File.Exists(extractedPath))
            {
                File.Move(extractedPath, destinationPath, overwrite: true);
            }
            else if (Directory.Exists(extractedPath))
            {
                // Directory.Move requires the destination to be absent, which holds here because
                // it was either deleted above or never existed.
                Directory.Move(extractedPath, destinationPath);
            }
            else
            {
                throw new FileNotFoundException("解压后的云存档内容不存在。", extractedPath);
            }
        }
        catch
        {
            // A failure before the backup finished leaves the original in place, so the exception
            // is rethrown without touching the destination.
            if (!backupComplete)
            {
                throw;
            }

            // Both deletions are attempted because a partial move may have left either a file or a
            // folder at the destination.
            TryDeleteFile(destinationPath);
            TryDeleteDirectory(destinationPath);
            // When the destination did not exist before, no backup exists and the destination is
            // simply left empty.
            if (File.Exists(backupPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                File.Move(backupPath, destinationPath, overwrite: true);
            }
            else if (Directory.Exists(backupPath))
            {
                Directory.Move(backupPath, destinationPath);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, which are then compared against the record's hash while
    /// ignoring case.
    /// </summary>
    private static async Task<string> ComputeFileSha256Async(string path, CancellationToken cancellationToken)
    {
        using var sha = SHA256.Create();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1024 * 1024, useAsync: true);
        var hash = sha.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Trims spaces and a leading dot and lower-cases the value, so " .ZIP " becomes "zip"; null,
    /// empty or any other value such as "rar" becomes "7z".
    /// </summary>
    private static string NormalizeArchiveFormat(string? archiveFormat)
    {
        var normalized = (archiveFormat ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
        return normalized is "7z" or "zip" ? normalized : "7z";
    }

    /// <summary>
    /// Creates every subfolder first so empty folders are kept, then copies files under the same
    /// relative paths, overwriting existing ones.
    /// </summary>
    private static void CopyDirectory(string sourceRoot, string targetRoot)
    {
        Directory.CreateDirectory(targetRoot);
        foreach (var directory in Directory.EnumerateDirectories(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var relativeDirectory = Path.GetRelativePath(sourceRoot, directory);
            Directory.CreateDirectory(Path.Combine(targetRoot, relativeDirectory));
        }

        foreach (var file in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var relativeFile = Path.GetRelativePath(sourceRoot, file);
            var destinationFile = Path.Combine(targetRoot, relativeFile);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            File.Copy(file, destinationFile, overwrite: true);
        }
    }
}
