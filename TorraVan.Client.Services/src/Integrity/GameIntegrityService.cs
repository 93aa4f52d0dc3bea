/*
 * Checks an installed game's files against the release's package manifest and reports each
 * missing, wrong-size or wrong-hash file. LoadReleaseContextAsync asks the API for the release's
 * integrity info and, only when file changes are not allowed and a manifest hash is given, gets
 * the manifest from a shared LRU cache or the API. VerifyAgainstContextCoreAsync then walks the
 * manifest's managed entries under the install directory, optionally limited to a set of changed
 * paths. Path helpers turn manifest and changed paths into one backslash-joined relative form, so
 * filter lookups and the save-path exclusion compare like with like.
 */
using System.IO;
using System.Security.Cryptography;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;

namespace TorraVan.Client.Services.Integrity;

/// <summary>
/// Has no state but the manifest cache, so the cache is the only thing that different calls share.
/// </summary>
public sealed class GameIntegrityService
{
    private readonly ReleaseManifestMemoryCache _manifestCache;

    /// <summary>
    /// Without a cache argument each service gets its own private cache, so cached manifests are
    /// shared only between services given the same instance.
    /// </summary>
    public GameIntegrityService(ReleaseManifestMemoryCache? manifestCache = null)
    {
        _manifestCache = manifestCache ?? new ReleaseManifestMemoryCache();
    }

    /// <summary>
    /// Always returns a context holding the integrity info; Manifest is null when modifications are
    /// allowed, no manifest hash is given, or the server has no manifest, and
    /// VerifyAgainstContextCoreAsync turns those cases into Skipped or Unsupported.
    /// </summary>
    public async Task<ReleaseIntegrityContext> LoadReleaseContextAsync(
        ApiClient api,
        InstalledGameRecord record,
        CancellationToken cancellationToken = default)
    {
        var integrityInfo = await api.GetReleaseIntegrityInfoAsync(record.GameId, record.ReleaseId, cancellationToken).ConfigureAwait(false);
        if (integrityInfo.AllowFileModifications)
        {
            return new ReleaseIntegrityContext
            {
                IntegrityInfo = integrityInfo,
                Manifest = null
            };
        }

        // The trimmed hash is part of the cache key, so a new manifest hash for the same game and
        // release misses any older cached manifest.
        var manifestSha256 = (integrityInfo.PackageManifestSha256 ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(manifestSha256))
        {
            return new ReleaseIntegrityContext
            {
                IntegrityInfo = integrityInfo,
                Manifest = null
            };
        }

        if (_manifestCache.TryGet(record.GameId, record.ReleaseId, manifestSha256, out var cachedManifest))
        {
            return new ReleaseIntegrityContext
            {
                IntegrityInfo = integrityInfo,
                Manifest = cachedManifest
            };
        }

        PackageManifest? manifest;
        try
        {
            // A 404 counts as no manifest; any other API error propagates to the caller.
            manifest = await api.GetReleaseManifestAsync(record.GameId, record.ReleaseId, cancellationToken).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            manifest = null;
        }

        if (manifest is null)
        {
            return new ReleaseIntegrityContext
            {
                IntegrityInfo = integrityInfo,
                Manifest = null
            };
        }

        // Only manifests actually fetched are cached; a null result is not, so the API is asked
        // again next time.
        _manifestCache.Set(record.GameId, record.ReleaseId, manifestSha256, manifest);
        return new ReleaseIntegrityContext
        {
            IntegrityInfo = integrityInfo,
            Manifest = manifest
        };
    }

    public async Task<GameIntegrityVerificationResult> VerifyInstalledGameAsync(
        ApiClient api,
        InstalledGameRecord record,
        CancellationToken cancellationToken = default)
    {
        var context = await LoadReleaseContextAsync(api, record, cancellationToken).ConfigureAwait(false);
        // A null filter means every managed entry is checked.
        return await VerifyAgainstContextAsync(record, context, changedPaths: null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<GameIntegrityVerificationResult> VerifyManagedFilesAsync(
        ApiClient api,
        InstalledGameRecord record,
        IEnumerable<string> changedPaths,
        CancellationToken cancellationToken = default)
    {
        var context = await LoadReleaseContextAsync(api, record, cancellationToken).ConfigureAwait(false);
        // Changed paths may be absolute or relative; absolute paths outside the install directory
        // are dropped, and if none remain nothing is checked.
        return await VerifyAgainstContextAsync(record, context, changedPaths, cancellationToken).ConfigureAwait(false);
    }

    public Task<GameIntegrityVerificationResult> VerifyAgainstContextAsync(
        InstalledGameRecord record,
        ReleaseIntegrityContext context,
        IEnumerable<string>? changedPaths = null,
        CancellationToken cancellationToken = default)
    {
        // Null and empty differ here: null checks everything, while an empty sequence builds an
        // empty set that matches no entry.
        var relativePathsFilter = changedPaths is null
            ? null
            : BuildRelativePathFilter(record, changedPaths);

        return VerifyAgainstContextCoreAsync(record, context, relativePathsFilter, cancellationToken);
    }

    private static async Task<GameIntegrityVerificationResult> VerifyAgainstContextCoreAsync(
        InstalledGameRecord record,
        ReleaseIntegrityContext context,
        HashSet<string>? relativePathsFilter,
        CancellationToken cancellationToken)
    {
        // Status starts as Verified but is overwritten on every return path below.
        var result = new GameIntegrityVerificationResult
        {
            GameId = record.GameId,
            ReleaseId = record.ReleaseId,
            Version = context.IntegrityInfo.Version,
            AllowFileModifications = context.IntegrityInfo.AllowFileModifications,
            Status = GameIntegrityVerificationStatus.Verified
        };

        // The order of these early returns matters: a release that allows modifications reports
        // Skipped even when it has no manifest or is not installed.
        if (context.IntegrityInfo.AllowFileModifications)
        {
            result.Status = GameIntegrityVerificationStatus.Skipped;
            result.Message = "该版本允许玩家修改文件，已跳过完整性校验。";
            return result;
        }

        if (context.Manifest is null)
        {
            result.Status = GameIntegrityVerificationStatus.Unsupported;
            result.Message = "当前版本没有可用文件清单，暂时无法执行完整性校验。";
            return result;
        }

        if (string.IsNullOrWhiteSpace(record.InstallDir) || !Directory.Exists(record.InstallDir))
        {
            result.Status = GameIntegrityVerificationStatus.NotInstalled;
            result.Message = "本地安装目录不存在，无法执行完整性校验。";
            return result;
        }

        var installRoot = Path.GetFullPath(record.InstallDir);
        // Only a manifest entry equal to this normalized save path, compared ignoring case, is
        // skipped; entries beneath it are still checked.
        var normalizedSavePath = SavePathResolver.NormalizeRelativePath(record.SavePath);

        foreach (var entry in context.Manifest.GetManagedEntries())
        {
            // Cancellation is checked per entry, so a long scan stops between files and throws
            // instead of returning a partial result.
            cancellationToken.ThrowIfCancellationRequested();

            // Entries whose path is empty, rooted or contains "." or ".." come back empty and are
            // reported as invalid without counting as checked.
            var relativePath = NormalizeManagedRelativePath(entry.Path);
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                result.Issues.Add(new GameIntegrityIssue
                {
                    RelativePath = entry.Path ?? string.Empty,
                    Kind = "invalid_manifest_entry",
                    ExpectedSize = entry.Size,
                    ExpectedSha256 = entry.Sha256 ?? string.Empty,
                    Message = "文件清单中存在无效路径，已跳过该项。"
                });
                continue;
            }

            if (!string.IsNullOrWhiteSpace(normalizedSavePath) && string.Equals(relativePath, normalizedSavePath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The filter holds paths in the same normalized form, with case ignored, so
            // "Data/A.pak" given as a changed path matches a manifest entry "data\a.pak".
            if (relativePathsFilter is not null && !relativePathsFilter.Contains(relativePath))
            {
                continue;
            }

            // Counted before the existence, size and hash checks, so CheckedFileCount includes
            // entries later reported as issues.
            result.CheckedFileCount++;

            // Normalized paths use backslashes, so they are converted back to the platform
            // separator before being joined to the root.
            var absolutePath = Path.GetFullPath(Path.Combine(installRoot, relativePath.Replace('\\', Path.DirectorySeparatorChar)));
            if (!IsPathUnderRoot(absolutePath, installRoot))
            {
                result.Issues.Add(new GameIntegrityIssue
                {
                    RelativePath = relativePath,
                    Kind = "invalid_manifest_entry",
                    ExpectedSize = entry.Size,
                    ExpectedSha256 = entry.Sha256 ?? string.Empty,
                    Message = "文件清单路径超出安装目录范围，已跳过该项。"
                });
                continue;
            }

            if (!File.Exists(absolutePath))
            {
                result.Issues.Add(new GameIntegrityIssue
                {
                    RelativePath = relativePath,
                    Kind = "missing",
                    ExpectedSize = entry.Size,
                    ExpectedSha256 = entry.Sha256 ?? string.Empty,
                    Message = "受管文件缺失。"
                });
                continue;
            }

            var fileInfo = new FileInfo(absolutePath);
            // Size is compared before hashing, so a file of the wrong length is reported without
            // being read.
            if (fileInfo.Length != entry.Size)
            {
                result.Issues.Add(new GameIntegrityIssue
                {
                    RelativePath = relativePath,
                    Kind = "size_mismatch",
                    ExpectedSize = entry.Size,
                    ActualSize = fileInfo.Length,
                    ExpectedSha256 = entry.Sha256 ?? string.Empty,
                    Message = "受管文件大小与文件清单不一致。"
                });
                continue;
            }

            var actualSha256 = await ComputeFileSha256Async(absolutePath, cancellationToken).ConfigureAwait(false);
            // The expected hash is trimmed and lowercased to match the lowercase hex from
            // ComputeFileSha256Async; a missing expected hash becomes empty and always reports
            // hash_mismatch.
            if (!string.Equals(actualSha256, (entry.Sha256 ?? string.Empty).Trim().ToLowerInvariant(), StringComparison.Ordinal))
            {
                result.Issues.Add(new GameIntegrityIssue
                {
                    RelativePath = relativePath,
                    Kind = "hash_mismatch",
                    ExpectedSize = entry.Size,
                    ActualSize = fileInfo.Length,
                    ExpectedSha256 = entry.Sha256 ?? string.Empty,
                    ActualSha256 = actualSha256,
                    Message = "受管文件哈希与文件清单不一致。"
                });
            }
        }

        if (result.Issues.Count > 0)
        {
            result.Status = GameIntegrityVerificationStatus.Corrupted;
            // Any issue, including invalid manifest entries, makes the whole result Corrupted.
            result.Message = $"发现 {result.Issues.Count} 个受管文件异常。";
            return result;
        }

        result.Status = GameIntegrityVerificationStatus.Verified;
        // A zero count happens when the filter matched no managed entry or the manifest has none;
        // this still counts as Verified.
        result.Message = result.CheckedFileCount == 0
            ? "没有命中需要校验的受管文件。"
            : "受管文件完整性校验通过。";
        return result;
    }

    private static HashSet<string> BuildRelativePathFilter(InstalledGameRecord record, IEnumerable<string> changedPaths)
    {
        var relativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no install directory, absolute changed paths are not made relative, so
        // NormalizeManagedRelativePath rejects them as rooted and they are dropped.
        var installRoot = string.IsNullOrWhiteSpace(record.InstallDir)
            ? string.Empty
            : Path.GetFullPath(record.InstallDir);

        foreach (var rawPath in changedPaths)
        {
            var normalized = NormalizeChangedPath(installRoot, rawPath);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                relativePaths.Add(normalized);
            }
        }

        // An empty set is still returned rather than null, so VerifyAgainstContextCoreAsync checks
        // no files instead of all of them.
        if (relativePaths.Count == 0)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        return relativePaths;
    }

    private static string NormalizeChangedPath(string installRoot, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var trimmed = path.Trim();
        // Relative input is taken as already relative to the install root and only normalized.
        if (!string.IsNullOrWhiteSpace(installRoot) && Path.IsPathRooted(trimmed))
        {
            var fullPath = Path.GetFullPath(trimmed);
            if (!IsPathUnderRoot(fullPath, installRoot))
            {
                return string.Empty;
            }

            // For example, root "C:\Games\Foo" and path "C:\Games\Foo\data\a.pak" give
            // "data\a.pak".
            return NormalizeManagedRelativePath(Path.GetRelativePath(installRoot, fullPath));
        }

        return NormalizeManagedRelativePath(trimmed);
    }

    /// <summary>
    /// Returns empty for any path it refuses; callers treat empty as invalid or ignore it.
    /// </summary>
    private static string NormalizeManagedRelativePath(string? path)
    {
        // Forward slashes become backslashes first, so " data/maps//a.pak " ends up as
        // "data\maps\a.pak" after the split and join below.
        var normalized = (path ?? string.Empty).Trim().Replace('/', '\\');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // A leading backslash is rejected separately because it may not count as rooted on every
        // platform.
        if (Path.IsPathRooted(normalized) || normalized.StartsWith("\\", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var parts = normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        // Any "." or ".." segment rejects the whole path rather than resolving it, so "../x" and
        // "a/./b" both return empty.
        if (parts.Length == 0 || parts.Any(part => part == "." || part == ".."))
        {
            return string.Empty;
        }

        return string.Join('\\', parts);
    }

    private static bool IsPathUnderRoot(string fullPath, string installRoot)
    {
        // The root plus a separator is the prefix, so "C:\Games\Foo" does not admit
        // "C:\Games\FooBar"; a root that already ends with a separator keeps just the one. The
        // comparison ignores case, to match the Windows-style backslash paths used here.
        return fullPath.StartsWith(installRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(fullPath, installRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the digest as lowercase hexadecimal, the form the manifest comparison expects.
    /// </summary>
    private static async Task<string> ComputeFileSha256Async(string path, CancellationToken cancellationToken)
    {
        using var sha256 = SHA256.Create();
        // FileShare.Read lets other readers keep the file open while it is hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        var hash = sha256.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

/// <summary>
/// Thread-safe, least-recently-used cache of manifests keyed by game id, release id and manifest
/// hash; every read and write of the map and list happens inside one lock.
/// </summary>
public sealed class ReleaseManifestMemoryCache
{
    private readonly int _capacity;
    private readonly object _sync = new();
    /// <summary>
    /// Maps each key to its list node so a hit can move that node to the front without a search.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<CacheEntry>> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// The front holds the most recently used entry and the back the next one to evict.
    /// </summary>
    private readonly LinkedList<CacheEntry> _lru = new();

    public ReleaseManifestMemoryCache(int capacity = 32)
    {
        // Capacities below one are raised to one, so the cache always holds at least the latest
        // manifest.
        _capacity = Math.Max(1, capacity);
    }

    public bool TryGet(int gameId, int releaseId, string? manifestSha256, out PackageManifest manifest)
    {
        var key = BuildKey(gameId, releaseId, manifestSha256);
        lock (_sync)
        {
            // A hit moves the node to the front, so reads as well as writes keep an entry from
            // being evicted.
            if (_entries.TryGetValue(key, out var node))
            {
                _lru.Remove(node);
                _lru.AddFirst(node);
                manifest = node.Value.Manifest;
                return true;
            }
        }

        // On a miss the out value is an empty manifest rather than null; callers must rely on the
        // return value.
        manifest = new PackageManifest();
        return false;
    }

    public void Set(int gameId, int releaseId, string? manifestSha256, PackageManifest manifest)
    {
        var key = BuildKey(gameId, releaseId, manifestSha256);
        lock (_sync)
        {
            // Storing an existing key replaces its manifest and refreshes its position without
            // changing the count, so no eviction is needed.
            if (_entries.TryGetValue(key, out var existingNode))
            {
                existingNode.Value.Manifest = manifest;
                _lru.Remove(existingNode);
                _lru.AddFirst(existingNode);
                return;
            }

            var node = new LinkedListNode<CacheEntry>(new CacheEntry(key, manifest));
            _lru.AddFirst(node);
            _entries[key] = node;

            // With capacity 2 and keys A then B stored, storing C makes the count 3, so the back
            // node A is removed from both the list and the map.
            while (_entries.Count > _capacity)
            {
                var lruNode = _lru.Last;
                if (lruNode is null)
                {
                    break;
                }

                _lru.RemoveLast();
                _entries.Remove(lruNode.Value.Key);
            }
        }
    }

    private static string BuildKey(int gameId, int releaseId, string? manifestSha256)
    {
        // The hash is trimmed and lowercased, so (7, 3, " ABC ") and (7, 3, "abc") share the key
        // "7:3:abc".
        return $"{gameId}:{releaseId}:{(manifestSha256 ?? string.Empty).Trim().ToLowerInvariant()}";
    }

    /// <summary>
    /// Keeps its own key so an evicted list node can also be removed from the map.
    /// </summary>
    private sealed class CacheEntry
    {
        public CacheEntry(string key, PackageManifest manifest)
        {
            Key = key;
            Manifest = manifest;
        }

        public string Key { get; }

        public PackageManifest Manifest { get; set; }
    }
}
