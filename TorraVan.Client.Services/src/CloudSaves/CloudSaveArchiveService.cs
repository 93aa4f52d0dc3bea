using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.GameLibrary;

namespace TorraVan.Client.Services.CloudSaves;

/// <summary>
/// A cloud-save archive holds one item: the save file or folder under its own name.
/// </summary>
public sealed class CloudSaveArchiveService
{
    private readonly SevenZipService _sevenZipService;

    public CloudSaveArchiveService(SevenZipService? sevenZipService = null)
    {
        _sevenZipService = sevenZipService ?? new SevenZipService();
    }

    /// <summary>
    /// Creates cloud-save.7z in a new temp directory of its own; the caller deletes that directory.
    /// </summary>
    public string CreateArchive(InstalledGameRecord record, string saveTarget)
    {
        var fullTarget = Path.GetFullPath(saveTarget).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!File.Exists(fullTarget) && !Directory.Exists(fullTarget))
        {
            throw new FileNotFoundException("本地存档不存在。", fullTarget);
        }

        var archiveDirectory = Path.Combine(Path.GetTempPath(), "torravan-cloud-save-upload", $"{record.GameId}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(archiveDirectory);
        var archivePath = Path.Combine(archiveDirectory, "cloud-save.7z");
        _sevenZipService.CreateArchive(archivePath, Path.GetDirectoryName(fullTarget)!, new[] { Path.GetFileName(fullTarget) });
        return archivePath;
    }

    /// <summary>
    /// Extracts into extractRoot and returns the extracted save item (file or folder).
    /// </summary>
    public string ExtractArchive(string archivePath, InstalledGameRecord record, string extractRoot, Action<int, string>? progress)
    {
        _sevenZipService.ExtractArchive(archivePath, extractRoot, progress);
        var saveTarget = SavePathResolver.ResolveSaveTarget(record);
        var expectedName = string.IsNullOrWhiteSpace(saveTarget) ? string.Empty : Path.GetFileName(saveTarget!.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var expectedPath = Path.Combine(extractRoot, expectedName);
        if (expectedName.Length > 0 && (File.Exists(expectedPath) || Directory.Exists(expectedPath)))
        {
            return expectedPath;
        }

        // An archive whose single item has another name is still that save; several top-level
        // items are taken as the contents of a save folder.
        var items = Directory.EnumerateFileSystemEntries(extractRoot).ToList();
        if (items.Count == 0)
        {
            throw new InvalidOperationException("云存档压缩包中没有任何内容。");
        }

        return items.Count == 1 ? items[0] : extractRoot;
    }
}
