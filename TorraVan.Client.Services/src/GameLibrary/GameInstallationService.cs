/*
 * Puts a release's files on disk from its chunked manifest. Files already present with the right
 * size and SHA-256 are kept, and so is anything under the release's save path. The remaining
 * entries are rebuilt chunk by chunk into a staging folder, with every chunk and every whole file
 * verified, then moved over the install folder. On an update, files that belonged only to the old
 * release are removed. The new InstalledGameRecord is saved to the library index last, so the
 * index is only written after the files are in place. Repair reuses the same download and replace
 * steps for chosen files, and removal deletes the folder and index entry, optionally sparing the
 * save path.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Transfers;

namespace TorraVan.Client.Services.GameLibrary;

/// <summary>
/// Wraps the record that was saved to the library index.
/// </summary>
public sealed class GameInstallResult
{
    public InstalledGameRecord Record { get; set; } = new();
}

/// <summary>
/// Installs, updates, repairs and removes games from a release manifest: chunks are downloaded,
/// unpacked and verified into a staging folder, then moved into place and indexed.
/// </summary>
public sealed class GameInstallationService
{
    private readonly LibraryIndexService _libraryIndexService;

    /// <summary>
    /// Without an injected index service a new LibraryIndexService is used.
    /// </summary>
    public GameInstallationService(LibraryIndexService? libraryIndexService = null)
    {
        _libraryIndexService = libraryIndexService ?? new LibraryIndexService();
    }

    /// <summary>
    /// Passes no current record and no locked-file handler: a new folder is chosen and a file that
    /// cannot be replaced aborts the install.
    /// </summary>
    public Task<GameInstallResult> InstallGameAsync(
        ApiClient api,
        string libraryPath,
        GameSummary game,
        ReleaseInfo release,
        Action<string, int, string>? progress,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
        => InstallReleaseAsync(api, libraryPath, game, release, null, progress, null, executionController, cancellationToken);

    /// <summary>
    /// Passing installedRecord reuses its install folder and, when its release differs, removes
    /// files only the old release had.
    /// </summary>
    public Task<GameInstallResult> UpdateGameAsync(
        ApiClient api,
        string libraryPath,
        GameSummary game,
        ReleaseInfo release,
        InstalledGameRecord installedRecord,
        Action<string, int, string>? progress,
        Func<string, string, bool>? lockedFileHandler,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
        => InstallReleaseAsync(api, libraryPath, game, release, installedRecord, progress, lockedFileHandler, executionController, cancellationToken);

    /// <summary>
    /// Refetches only the given managed files (relative, backslashes); the caller re-verifies.
    /// </summary>
    public async Task RepairManagedFilesAsync(
        ApiClient api,
        InstalledGameRecord record,
        PackageManifest manifest,
        IReadOnlyCollection<string> relativePaths,
        Action<string, int, string>? progress,
        Func<string, string, bool>? handleLockedFile,
        TaskExecutionController? executionController,
        CancellationToken cancellationToken)
    {
        var installDir = Path.GetFullPath(record.InstallDir);
        // Requested paths go through the same normalization as manifest paths and compare
        // case-insensitively. Paths not in the manifest are dropped without an error.
        var wanted = new HashSet<string>(relativePaths.Select(NormalizeManagedPath), StringComparer.OrdinalIgnoreCase);
        var targets = GetEntries(manifest).Where(item => wanted.Contains(item.RelativePath)).ToList();
        // The repair staging folder sits next to the install folder and gets a fresh GUID, so
        // chunks from an earlier repair are never reused. The finally block always removes it,
        // unlike the install staging folder.
        var stagingRoot = Path.Combine(Path.GetDirectoryName(installDir) ?? installDir, ".torravan-staging", $"{record.GameId}-{Guid.NewGuid():N}");
        try
        {
            await DownloadEntriesAsync(api, manifest, targets, stagingRoot, progress, executionController, cancellationToken).ConfigureAwait(false);
            ReplaceEntries(targets, stagingRoot, installDir, progress, handleLockedFile);
        }
        finally
        {
            TryDeletePath(stagingRoot);
        }
    }

    /// <summary>
    /// Deletes the install folder and index entry; with keepSaves the save paths stay.
    /// </summary>
    public void RemoveInstalledGame(string libraryPath, InstalledGameRecord record, bool keepSaves)
    {
        // The save target is resolved from the record before anything is deleted.
        var saveTarget = SavePathResolver.ResolveSaveTarget(record);
        if (!string.IsNullOrWhiteSpace(record.InstallDir))
        {
            var installDir = Path.GetFullPath(record.InstallDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trailing separators are trimmed before the case-insensitive comparison, so an
            // install folder pointing at the library root itself is refused instead of wiping the
            // whole library.
            if (string.Equals(installDir, GameLibraryService.EnsureLibraryPath(libraryPath), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("安装目录与游戏库目录相同，已拒绝删除。");
            }

            if (Directory.Exists(installDir))
            {
                // The save path is spared only when keepSaves is set and it lies inside the
                // install folder; otherwise the whole folder is deleted. A save path outside the
                // folder is not touched here.
                var keepPath = keepSaves && !string.IsNullOrWhiteSpace(saveTarget) && IsUnder(Path.GetFullPath(saveTarget!), installDir) ? Path.GetFullPath(saveTarget!) : null;
                DeleteDirectoryExcept(installDir, keepPath);
            }
        }

        // Without keepSaves the save target is deleted wherever it is. A failure is ignored.
        if (!keepSaves && !string.IsNullOrWhiteSpace(saveTarget))
        {
            TryDeletePath(saveTarget!);
        }

        _libraryIndexService.RemoveRecord(libraryPath, record.GameId);
    }

    private async Task<GameInstallResult> InstallReleaseAsync(
        ApiClient api,
        string libraryPath,
        GameSummary game,
        ReleaseInfo release,
        InstalledGameRecord? current,
        Action<string, int, string>? progress,
        Func<string, string, bool>? lockedFileHandler,
        TaskExecutionController? executionController,
        CancellationToken cancellationToken)
    {
        var library = GameLibraryService.EnsureLibraryPath(libraryPath);
        // The release's own game id wins when it is positive; otherwise the summary's id is used.
        var gameId = release.GameId > 0 ? release.GameId : game.Id;
        var manifestSha256 = (release.PackageManifestSha256 ?? string.Empty).Trim();
        // A release without a manifest hash is refused before any network or disk work.
        if (manifestSha256.Length == 0)
        {
            throw new InvalidOperationException("该版本没有可用的文件清单，无法安装。");
        }

        progress?.Invoke("download", 0, "正在获取文件清单…");
        var manifest = await api.GetReleaseManifestAsync(gameId, release.ReleaseId, cancellationToken).ConfigureAwait(false);
        // An update keeps the current folder. A new install uses the first candidate that is
        // non-empty after sanitizing: manifest root directory, release title, game title, then the
        // id.
        var installDir = !string.IsNullOrWhiteSpace(current?.InstallDir)
            ? Path.GetFullPath(current!.InstallDir)
            : Path.Combine(library, SafeFolderName(manifest.RootDirectory, release.Title, game.Title, gameId));
        var saveRelativePath = SavePathResolver.NormalizeRelativePath(release.SavePath);
        var entries = GetEntries(manifest);

        // Files already on disk with the right size and hash are kept, so an update fetches only
        // what changed and a retried install resumes; an existing save is never overwritten.
        var pending = new List<ManagedEntry>();
        for (var index = 0; index < entries.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (executionController is not null)
            {
                await executionController.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
            }

            var item = entries[index];
            var targetPath = ToLocalPath(installDir, item.RelativePath);
            // Percent of entries checked, e.g. entry 3 of 10 gives 3*100/10 = 30. Math.Max guards
            // an empty manifest.
            progress?.Invoke("verify", index * 100 / Math.Max(1, entries.Count), $"正在检查本地文件：{item.RelativePath}");
            // A save item that exists is kept whatever its content; any other file is kept only if
            // its size and hash match.
            if (File.Exists(targetPath) && (IsSaveItem(item.RelativePath, saveRelativePath) || MatchesEntry(targetPath, item.Entry)))
            {
                continue;
            }

            pending.Add(item);
        }

        // The staging folder is kept per release until the files are in place, so a cancelled or
        // failed download started again goes on from the chunks already fetched.
        var stagingRoot = Path.Combine(library, ".torravan-staging", $"{gameId}-{release.ReleaseId}");
        await DownloadEntriesAsync(api, manifest, pending, stagingRoot, progress, executionController, cancellationToken).ConfigureAwait(false);
        // Cancellation is checked once more before the replace step, because replacing overwrites
        // live files.
        cancellationToken.ThrowIfCancellationRequested();
        ReplaceEntries(pending, stagingRoot, installDir, progress, lockedFileHandler);
        // The staging folder is only deleted after every pending file has been moved, so a failure
        // above leaves it for the next attempt.
        TryDeletePath(stagingRoot);

        // Creates directories listed in the manifest, including empty ones that no file entry
        // would create.
        foreach (var directory in manifest.Directories ?? new List<string>())
        {
            var relative = NormalizeManagedPath(directory);
            if (relative.Length > 0)
            {
                Directory.CreateDirectory(ToLocalPath(installDir, relative));
            }
        }

        // Obsolete files are only looked for when the release actually changed.
        if (current is not null && current.ReleaseId != release.ReleaseId)
        {
            await DeleteObsoleteFilesAsync(api, gameId, current.ReleaseId, entries, installDir, saveRelativePath, cancellationToken).ConfigureAwait(false);
        }

        var entryExecutable = NormalizeManagedPath(release.EntryExecutable);
        var record = new InstalledGameRecord
        {
            GameId = gameId,
            ReleaseId = release.ReleaseId,
            Title = string.IsNullOrWhiteSpace(release.Title) ? game.Title : release.Title,
            Version = release.Version,
            EntryExecutable = release.EntryExecutable,
            InstallDir = installDir,
            ExecutablePath = entryExecutable.Length == 0 ? string.Empty : ToLocalPath(installDir, entryExecutable),
            SavePath = release.SavePath,
            PackageSha256 = string.IsNullOrWhiteSpace(release.PackageSha256) ? manifestSha256 : release.PackageSha256!,
            InstalledAt = DateTimeOffset.UtcNow.ToString("O"),
        };
        _libraryIndexService.SaveRecord(library, record);
        progress?.Invoke("replace", 100, current is null ? "游戏已安装完成。" : "游戏已更新完成。");
        return new GameInstallResult { Record = record };
    }

    private static async Task DownloadEntriesAsync(
        ApiClient api,
        PackageManifest manifest,
        IReadOnlyList<ManagedEntry> entries,
        string stagingRoot,
        Action<string, int, string>? progress,
        TaskExecutionController? executionController,
        CancellationToken cancellationToken)
    {
        // With no chunking info in the manifest, gzip is assumed.
        var compression = manifest.Chunking?.Compression ?? "gzip";
        // At least 1, so the percent division works when nothing is pending.
        var totalBytes = Math.Max(1L, entries.Sum(item => item.Entry.Size));
        var doneBytes = 0L;
        foreach (var item in entries)
        {
            var stagingPath = ToLocalPath(stagingRoot, item.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(stagingPath)!);
            using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var written = 0L;
            // OpenOrCreate keeps bytes from an earlier attempt so ReadStagedChunk can reuse them.
            // FileShare.None keeps others from writing meanwhile.
            using (var output = new FileStream(stagingPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // Chunks must tile the file without gaps or overlap. For example, chunks of 4 and
                // 6 bytes must sit at offsets 0 and 4, and any other offset throws.
                foreach (var chunk in item.Entry.Chunks.OrderBy(chunk => chunk.Offset))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (executionController is not null)
                    {
                        await executionController.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                    }

                    if (chunk.Offset != written)
                    {
                        throw new InvalidDataException($"文件清单中的内容块不连续：{item.RelativePath}");
                    }

                    // A chunk already staged with a matching hash is reused; otherwise it is
                    // fetched from the server.
                    var staged = ReadStagedChunk(output, chunk);
                    var raw = staged ?? await FetchChunkAsync(api, chunk.RawSha256, compression, cancellationToken).ConfigureAwait(false);
                    // Reused and fetched bytes alike must match the chunk's raw size and hash
                    // before they count toward the file.
                    if (raw.Length != chunk.RawSize || !string.Equals(Sha256Hex(raw), chunk.RawSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException($"内容块校验失败：{chunk.RawSha256}");
                    }

                    if (staged is null)
                    {
                        // ReadStagedChunk may have moved the stream position, so it is reset to
                        // the chunk's offset before writing.
                        output.Position = written;
                        await output.WriteAsync(raw, 0, raw.Length, cancellationToken).ConfigureAwait(false);
                    }

                    fileHash.AppendData(raw);
                    written += raw.Length;
                    doneBytes += raw.Length;
                    // Percent over the bytes of all pending files, e.g. 30 of 120 MB done gives
                    // 25.
                    progress?.Invoke("download", (int)Math.Min(100, doneBytes * 100 / totalBytes), $"正在下载：{item.RelativePath}");
                }

                // Cuts off any tail left by a longer file from an earlier attempt.
                output.SetLength(written);
            }

            // Whole-file size and hash check; the hash covers exactly the bytes appended chunk by
            // chunk.
            if (written != item.Entry.Size || !string.Equals(Convert.ToHexString(fileHash.GetHashAndReset()), (item.Entry.Sha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"文件校验失败：{item.RelativePath}");
            }
        }
    }

    /// <summary>A chunk already in the staged file from an earlier attempt, when its hash still matches.</summary>
    private static byte[]? ReadStagedChunk(FileStream output, PackageManifestFileChunk chunk)
    {
        // The staged file is too short to hold this chunk, so it must be fetched.
        if (output.Length < chunk.Offset + chunk.RawSize)
        {
            return null;
        }

        var data = new byte[chunk.RawSize];
        output.Position = chunk.Offset;
        for (var read = 0; read < data.Length;)
        {
            read += output.Read(data, read, data.Length - read);
        }

        // On a hash mismatch it returns null, so the chunk is fetched again and written over the
        // stale bytes.
        return string.Equals(Sha256Hex(data), chunk.RawSha256.Trim(), StringComparison.OrdinalIgnoreCase) ? data : null;
    }

    private static async Task<byte[]> FetchChunkAsync(ApiClient api, string rawSha256, string compression, CancellationToken cancellationToken)
    {
        using var response = await api.StreamContentChunkAsync(rawSha256.Trim(), cancellationToken).ConfigureAwait(false);
        using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var raw = new MemoryStream();
        // Any compression name other than gzip is copied as it arrives, without decompressing.
        if (string.Equals(compression, "gzip", StringComparison.OrdinalIgnoreCase))
        {
            using var gzip = new GZipStream(body, CompressionMode.Decompress);
            await gzip.CopyToAsync(raw, 81920, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await body.CopyToAsync(raw, 81920, cancellationToken).ConfigureAwait(false);
        }

        return raw.ToArray();
    }

    /// <summary>
    /// Moves staged files into place; a locked file goes to lockedFileHandler (true = retry).
    /// </summary>
    private static void ReplaceEntries(
        IReadOnlyList<ManagedEntry> entries,
        string stagingRoot,
        string installDir,
        Action<string, int, string>? progress,
        Func<string, string, bool>? lockedFileHandler)
    {
        for (var index = 0; index < entries.Count; index++)
        {
            var relativePath = entries[index].RelativePath;
            var targetPath = ToLocalPath(installDir, relativePath);
            // Percent of files moved, e.g. file 2 of 8 gives 25. This step only runs with entries
            // present, so the division is safe.
            progress?.Invoke("replace", index * 100 / entries.Count, $"正在替换：{relativePath}");
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            while (true)
            {
                try
                {
                    // The existing file is deleted first so File.Move does not fail on it. Both
                    // steps sit inside the retry loop.
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }

                    File.Move(ToLocalPath(stagingRoot, relativePath), targetPath);
                    break;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The handler gets the target path and error text. Only a true answer retries
                    // the delete and move; false or no handler throws, and files already moved
                    // stay in place.
                    if (lockedFileHandler?.Invoke(targetPath, ex.Message) != true)
                    {
                        throw new IOException($"无法替换文件（可能正被占用）：{targetPath}。{ex.Message}", ex);
                    }
                }
            }
        }
    }

    private static async Task DeleteObsoleteFilesAsync(
        ApiClient api,
        int gameId,
        int previousReleaseId,
        IReadOnlyList<ManagedEntry> currentEntries,
        string installDir,
        string saveRelativePath,
        CancellationToken cancellationToken)
    {
        // If the previous manifest cannot be fetched, no obsolete files are removed and the update
        // still completes.
        PackageManifest previous;
        try
        {
            previous = await api.GetReleaseManifestAsync(gameId, previousReleaseId, cancellationToken).ConfigureAwait(false);
        }
        catch (ApiException)
        {
            return;
        }

        // Paths still in the new release are kept, compared case-insensitively.
        var keep = new HashSet<string>(currentEntries.Select(item => item.RelativePath), StringComparer.OrdinalIgnoreCase);
        foreach (var relativePath in previous.GetManagedEntries().Select(entry => NormalizeManagedPath(entry.Path)))
        {
            // Empty paths and anything under the save path are skipped, so old saves survive an
            // update.
            if (relativePath.Length > 0 && !keep.Contains(relativePath) && !IsSaveItem(relativePath, saveRelativePath))
            {
                TryDeletePath(ToLocalPath(installDir, relativePath));
            }
        }
    }

    private static List<ManagedEntry> GetEntries(PackageManifest manifest)
    {
        var entries = new List<ManagedEntry>();
        foreach (var entry in manifest.GetManagedEntries())
        {
            var relativePath = NormalizeManagedPath(entry.Path);
            // A manifest path that normalizes to empty aborts the whole operation instead of
            // mapping onto the install root.
            if (relativePath.Length == 0)
            {
                throw new InvalidDataException($"文件清单中存在无效路径：{entry.Path}");
            }

            entries.Add(new ManagedEntry(entry, relativePath));
        }

        return entries;
    }

    private static bool MatchesEntry(string path, PackageManifestEntry entry)
    {
        // The cheap size check comes first, so a file with the wrong size is never hashed.
        if (new FileInfo(path).Length != entry.Size)
        {
            return false;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        return string.Equals(Convert.ToHexString(sha.ComputeHash(stream)), (entry.Sha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With save path "Saves", both "Saves" and "Saves\slot1" match but "SavesOld" does not,
    /// because the prefix must end in a backslash. An empty save path matches nothing.
    /// </summary>
    private static bool IsSaveItem(string relativePath, string saveRelativePath)
        => saveRelativePath.Length > 0 &&
           (relativePath.Equals(saveRelativePath, StringComparison.OrdinalIgnoreCase) ||
            relativePath.StartsWith(saveRelativePath + "\\", StringComparison.OrdinalIgnoreCase));

    private static string NormalizeManagedPath(string? path) => SavePathResolver.NormalizeRelativePath(path);

    /// <summary>
    /// Managed paths use backslashes; they are turned into the local separator before joining.
    /// </summary>
    private static string ToLocalPath(string root, string relativePath)
        => Path.Combine(root, relativePath.Replace('\\', Path.DirectorySeparatorChar));

    private static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Invalid file-name characters become '_' and leading or trailing dots and spaces are cut,
    /// e.g. "My:Game." becomes "My_Game". Non-string candidates such as the id use ToString, and
    /// "game" is the last resort.
    /// </summary>
    private static string SafeFolderName(params object?[] candidates)
    {
        var invalid = Path.GetInvalidFileNameChars();
        foreach (var candidate in candidates)
        {
            var name = new string((candidate?.ToString() ?? string.Empty).Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
            if (name.Length > 0)
            {
                return name;
            }
        }

        return "game";
    }

    /// <summary>
    /// Requires a separator after root, so "C:\A\B" is under "C:\A" but "C:\AB" is not, and a path
    /// is never under itself.
    /// </summary>
    private static bool IsUnder(string path, string root)
        => path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Deletes everything in the folder except keepPath. It only descends into the one entry on
    /// keepPath's ancestry and removes every other entry whole.
    /// </summary>
    private static void DeleteDirectoryExcept(string directory, string? keepPath)
    {
        if (keepPath is null)
        {
            Directory.Delete(directory, true);
            return;
        }

        foreach (var item in Directory.EnumerateFileSystemEntries(directory).ToList())
        {
            // A plain string comparison, which works because both sides are full paths built from
            // the same root.
            if (string.Equals(item, keepPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (IsUnder(keepPath, item))
            {
                DeleteDirectoryExcept(item, keepPath);
            }
            else if (Directory.Exists(item))
            {
                Directory.Delete(item, true);
            }
            else
            {
                File.Delete(item);
            }
        }
    }

    private static void TryDeletePath(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
            // A file that cannot be removed is left behind; it is no longer managed.
        }
    }

    /// <summary>
    /// Pairs a manifest entry with its normalized, backslash-separated relative path.
    /// </summary>
    private sealed record ManagedEntry(PackageManifestEntry Entry, string RelativePath);
}
