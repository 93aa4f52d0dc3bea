namespace TorraVan.Client.Services.GameLibrary;

/// <summary>
/// Archive check result. Executables are backslash-separated paths relative to the root.
/// </summary>
public sealed class PackageInspectionReport
{
    public string RootDirectory { get; set; } = string.Empty;

    public int FileCount { get; set; }

    public int DirectoryCount { get; set; }

    public List<string> Executables { get; set; } = new();
}

/// <summary>
/// Checks upload packages from the 7z listing alone, without extracting.
/// </summary>
public sealed class UploadPackageInspector
{
    private readonly SevenZipService _sevenZipService;

    public UploadPackageInspector(SevenZipService? sevenZipService = null)
    {
        _sevenZipService = sevenZipService ?? new SevenZipService();
    }

    /// <summary>
    /// A game package has exactly one top-level folder holding at least one exe.
    /// </summary>
    public PackageInspectionReport InspectUploadPackage(string archivePath)
    {
        var entries = ReadEntries(archivePath);
        var topLevel = entries.Select(entry => entry.Path.Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (topLevel.Count != 1 || entries.Any(entry => !entry.IsDirectory && !entry.Path.Contains('\\')))
        {
            throw new InvalidOperationException("压缩包结构无效：根目录下必须只有一个游戏文件夹，游戏文件都放在这个文件夹内。");
        }

        var report = BuildReport(entries, topLevel[0]);
        if (report.FileCount == 0)
        {
            throw new InvalidOperationException("压缩包中没有任何游戏文件。");
        }

        if (report.Executables.Count == 0)
        {
            throw new InvalidOperationException("压缩包中没有找到可执行文件（.exe）。");
        }

        return report;
    }

    /// <summary>
    /// A platform package has its files at the root or in one top-level folder, with zenrobex.exe.
    /// </summary>
    public PackageInspectionReport InspectPlatformClientPackage(string archivePath)
    {
        var entries = ReadEntries(archivePath);
        var topLevel = entries.Select(entry => entry.Path.Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var rootDirectory = topLevel.Count == 1 && entries.Any(entry => entry.IsDirectory && entry.Path.Equals(topLevel[0], StringComparison.OrdinalIgnoreCase))
            ? topLevel[0]
            : string.Empty;
        var report = BuildReport(entries, rootDirectory);
        if (!report.Executables.Any(path => path.Equals("zenrobex.exe", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("平台更新包中没有找到 zenrobex.exe。");
        }

        return report;
    }

    private List<SevenZipEntry> ReadEntries(string archivePath)
    {
        if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
        {
            throw new FileNotFoundException("压缩包不存在。", archivePath);
        }

        if (!Path.GetExtension(archivePath).Equals(".7z", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("仅支持 .7z 压缩包。");
        }

        var entries = _sevenZipService.ListArchive(archivePath);
        if (entries.Count == 0)
        {
            throw new InvalidOperationException("压缩包为空。");
        }

        return entries;
    }

    private static PackageInspectionReport BuildReport(List<SevenZipEntry> entries, string rootDirectory)
    {
        var prefix = string.IsNullOrEmpty(rootDirectory) ? string.Empty : rootDirectory + "\\";
        var inner = entries
            .Where(entry => entry.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && entry.Path.Length > prefix.Length)
            .Select(entry => new { Relative = entry.Path.Substring(prefix.Length), entry.IsDirectory })
            .ToList();
        var files = inner.Where(entry => !entry.IsDirectory).Select(entry => entry.Relative).ToList();
        // Directories are also counted from file paths, since an archive may omit folder entries.
        var directories = inner.Where(entry => entry.IsDirectory).Select(entry => entry.Relative)
            .Concat(files.Where(path => path.Contains('\\')).Select(path => path.Substring(0, path.LastIndexOf('\\'))))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        return new PackageInspectionReport
        {
            RootDirectory = rootDirectory,
            FileCount = files.Count,
            DirectoryCount = directories,
            // Top-level executables come first, so the likely main program is preselected.
            Executables = files
                .Where(path => path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                .OrderBy(path => path.Count(c => c == '\\'))
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList(),
        };
    }
}
