using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Storage;

namespace TorraVan.Client.Services.GameLibrary;

/// <summary>
/// The local list of installed games, kept as library-index.json inside the library folder so
/// that it moves with the games. Shared by the client and the background service.
/// </summary>
public sealed class LibraryIndexService
{
    public const string IndexFileName = "library-index.json";

    public static string GetIndexPath(string libraryPath) => Path.Combine(Path.GetFullPath(libraryPath), IndexFileName);

    /// <summary>
    /// A missing or unreadable index is an empty library.
    /// </summary>
    public Dictionary<int, InstalledGameRecord> LoadLibraryIndex(string libraryPath)
        => ToIndex(StateFileStore.Read<List<InstalledGameRecord>>(GetIndexPath(libraryPath)));

    public void SaveLibraryIndex(string libraryPath, IReadOnlyDictionary<int, InstalledGameRecord> index)
    {
        var path = GetIndexPath(libraryPath);
        StateFileStore.WithLock(path, () =>
        {
            StateFileStore.Write(path, index.Values.OrderBy(item => item.GameId).ToList());
            return true;
        });
    }

    /// <summary>
    /// Adds or replaces one game's record and returns the saved index.
    /// </summary>
    public Dictionary<int, InstalledGameRecord> SaveRecord(string libraryPath, InstalledGameRecord record)
        => Update(libraryPath, index => index[record.GameId] = record);

    public Dictionary<int, InstalledGameRecord> RemoveRecord(string libraryPath, int gameId)
        => Update(libraryPath, index => index.Remove(gameId));

    private static Dictionary<int, InstalledGameRecord> Update(string libraryPath, Action<Dictionary<int, InstalledGameRecord>> change)
    {
        var saved = StateFileStore.Update<List<InstalledGameRecord>>(GetIndexPath(libraryPath), records =>
        {
            var index = ToIndex(records);
            change(index);
            return index.Values.OrderBy(item => item.GameId).ToList();
        });
        return ToIndex(saved);
    }

    private static Dictionary<int, InstalledGameRecord> ToIndex(IEnumerable<InstalledGameRecord?>? records)
    {
        var index = new Dictionary<int, InstalledGameRecord>();
        foreach (var record in records ?? [])
        {
            if (record is not null && record.GameId > 0)
            {
                index[record.GameId] = record;
            }
        }

        return index;
    }

    /// <summary>
    /// Moves every indexed game folder that lies inside the old library into the same relative
    /// place in the new one, rewriting its paths, and moves the index with it. Both index files are
    /// saved after each game, so a failure part-way leaves every game listed exactly once.
    /// Games installed outside the old library stay where they are but move to the new index.
    /// </summary>
    public Dictionary<int, InstalledGameRecord> MigrateLibraryStorage(string oldLibraryPath, string newLibraryPath, Action<int, string>? progress = null)
    {
        var oldRoot = Path.GetFullPath(oldLibraryPath.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var newRoot = GameLibraryService.EnsureLibraryPath(newLibraryPath);
        var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (string.Equals(oldRoot, newRoot, comparison))
        {
            return LoadLibraryIndex(newRoot);
        }

        var remaining = LoadLibraryIndex(oldRoot);
        var migrated = LoadLibraryIndex(newRoot);
        var records = remaining.Values.OrderBy(item => item.GameId).ToList();
        for (var position = 0; position < records.Count; position++)
        {
            var record = records[position];
            progress?.Invoke(position * 100 / records.Count, $"正在迁移 {record.Title}（{position + 1}/{records.Count}）…");
            var sourceDir = string.IsNullOrWhiteSpace(record.InstallDir) ? string.Empty : Path.GetFullPath(record.InstallDir);
            var relative = GetRelativeInside(oldRoot, sourceDir, comparison);
            if (relative is not null && Directory.Exists(sourceDir))
            {
                var targetDir = Path.Combine(newRoot, relative);
                if (Directory.Exists(targetDir) || File.Exists(targetDir))
                {
                    throw new IOException($"目标游戏库中已存在同名目录：{targetDir}");
                }

                MoveDirectory(sourceDir, targetDir);
                var executableRelative = string.IsNullOrWhiteSpace(record.ExecutablePath)
                    ? null
                    : GetRelativeInside(sourceDir, Path.GetFullPath(record.ExecutablePath), comparison);
                record.InstallDir = targetDir;
                if (executableRelative is not null)
                {
                    record.ExecutablePath = Path.Combine(targetDir, executableRelative);
                }
            }

            migrated[record.GameId] = record;
            remaining.Remove(record.GameId);
            SaveLibraryIndex(newRoot, migrated);
            if (Directory.Exists(oldRoot))
            {
                SaveLibraryIndex(oldRoot, remaining);
            }
        }

        if (File.Exists(GetIndexPath(oldRoot)))
        {
            File.Delete(GetIndexPath(oldRoot));
        }

        SaveLibraryIndex(newRoot, migrated);
        progress?.Invoke(100, $"已迁移 {records.Count} 个游戏记录。");
        return migrated;
    }

    private static string? GetRelativeInside(string root, string path, StringComparison comparison)
    {
        var prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? root : root + Path.DirectorySeparatorChar;
        return path.Length > prefix.Length && path.StartsWith(prefix, comparison) ? path.Substring(prefix.Length) : null;
    }

    private static void MoveDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetDir)!);
        try
        {
            Directory.Move(sourceDir, targetDir);
            return;
        }
        catch (IOException) when (!Directory.Exists(targetDir))
        {
            // Directory.Move cannot cross volumes; copy and delete instead.
        }

        CopyDirectory(sourceDir, targetDir);
        Directory.Delete(sourceDir, true);
    }

    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
        }

        foreach (var directory in Directory.GetDirectories(sourceDir))
        {
            CopyDirectory(directory, Path.Combine(targetDir, Path.GetFileName(directory)));
        }
    }
}
