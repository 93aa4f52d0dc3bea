using System.Diagnostics;
using TorraVan.Client.Core.Storage;
using TorraVan.Client.Core.Utilities;

namespace TorraVan.Client.Services.GameLibrary;

public sealed class PlatformClientPackageBuildResult
{
    public string Version { get; set; } = string.Empty;

    public string SourceDirectory { get; set; } = string.Empty;

    public string ArchivePath { get; set; } = string.Empty;
}

/// <summary>
/// Packs a client publish folder into the platform update package (.7z, files at the archive
/// root). The version is the file version of the folder's zenrobex.exe.
/// </summary>
public sealed class PlatformClientPackageBuilder
{
    private readonly SevenZipService _sevenZipService;
    private readonly string? _outputRootOverride;

    public PlatformClientPackageBuilder(SevenZipService? sevenZipService = null, string? outputRootOverride = null)
    {
        _sevenZipService = sevenZipService ?? new SevenZipService();
        _outputRootOverride = outputRootOverride;
    }

    public PlatformClientPackageBuildResult BuildFromDirectory(string sourceDirectory, Action<int, string>? progress = null)
    {
        var source = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var executablePath = Path.Combine(source, InstallerPackageBuilder.ClientExecutableName);
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException($"发布目录中未找到 {InstallerPackageBuilder.ClientExecutableName}：{source}");
        }

        progress?.Invoke(0, "正在读取客户端版本…");
        var info = FileVersionInfo.GetVersionInfo(executablePath);
        var versionText = new[] { info.FileVersion, info.ProductVersion }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (!VersionHelper.TryParse(versionText, out var parsed) || parsed == new Version(0, 0, 0, 0))
        {
            throw new InvalidDataException($"无法读取 {InstallerPackageBuilder.ClientExecutableName} 的文件版本。");
        }

        var version = parsed.ToString(4);
        var outputDirectory = Directory.CreateDirectory(Path.Combine(_outputRootOverride ?? Path.Combine(AppPaths.DataRoot, "platform-release"), version)).FullName;
        var archivePath = Path.Combine(outputDirectory, $"zenrobex-update-{version}.7z");
        var items = Directory.GetFileSystemEntries(source).Select(Path.GetFileName).OfType<string>().ToList();
        _sevenZipService.CreateArchive(archivePath, source, items, (percent, detail) =>
            progress?.Invoke(Math.Min(99, percent), string.IsNullOrWhiteSpace(detail) ? "正在压缩发布目录…" : detail));
        progress?.Invoke(100, "平台更新包已生成。");
        return new PlatformClientPackageBuildResult { Version = version, SourceDirectory = source, ArchivePath = archivePath };
    }
}
