using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Core.Storage;
using TorraVan.Client.Core.Utilities;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.Transfers;

namespace TorraVan.Client.Services.PlatformUpdate;

/// <summary>
/// Platform-client self-update: finds a newer release (GET /platform-client/latest), downloads its
/// update package (resumable), checks it against package_size_bytes and package_sha256, extracts it
/// and starts a small updater script that waits for this process to exit, copies the new files over
/// the application folder and starts the client again.
/// </summary>
public sealed class PlatformUpdateService
{
    private readonly ResumableDownloadService _downloadService;
    private readonly SevenZipService _sevenZipService;
    private readonly string? _stagingRootOverride;

    public PlatformUpdateService(ResumableDownloadService? downloadService = null, SevenZipService? sevenZipService = null, string? stagingRootOverride = null)
    {
        _downloadService = downloadService ?? new ResumableDownloadService();
        _sevenZipService = sevenZipService ?? new SevenZipService();
        _stagingRootOverride = stagingRootOverride;
    }

    /// <summary>
    /// Null when the server has no release (404) or its version is not newer than currentVersion.
    /// </summary>
    public async Task<PlatformClientReleaseInfo?> CheckForUpdateAsync(ApiClient apiClient, string currentVersion, CancellationToken cancellationToken = default)
    {
        PlatformClientReleaseInfo? latest;
        try
        {
            latest = await apiClient.GetPlatformClientLatestAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        return latest is not null && !string.IsNullOrWhiteSpace(latest.Version) && VersionHelper.Compare(latest.Version, currentVersion) > 0
            ? latest
            : null;
    }

    /// <summary>
    /// Reports phases "platform_download", "platform_verify" and "platform_extract". When it returns,
    /// the updater is running and the caller must exit the client.
    /// </summary>
    public async Task PrepareAndLaunchUpdaterAsync(
        ApiClient apiClient,
        PlatformClientReleaseInfo release,
        Action<string, int, string>? progress,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
    {
        var stagingRoot = Path.Combine(_stagingRootOverride ?? Path.Combine(AppPaths.DataRoot, "platform-update"), release.Version.Trim());
        Directory.CreateDirectory(stagingRoot);
        var packagePath = Path.Combine(stagingRoot, "update.7z");
        progress?.Invoke("platform_download", 0, "正在下载平台更新包…");
        await _downloadService.DownloadToFileAsync(
            (offset, ct) => apiClient.StreamPlatformClientDownloadAsync(offset, ct),
            packagePath,
            release.PackageSizeBytes,
            info => progress?.Invoke("platform_download", info.Percent, info.Detail),
            executionController,
            cancellationToken).ConfigureAwait(false);

        progress?.Invoke("platform_verify", 0, "正在校验平台更新包…");
        await Task.Run(() => VerifyPackage(packagePath, release), cancellationToken).ConfigureAwait(false);
        progress?.Invoke("platform_verify", 100, "平台更新包校验通过。");

        await WaitIfPausedAsync(executionController, cancellationToken).ConfigureAwait(false);
        var extractDirectory = Path.Combine(stagingRoot, "files");
        if (Directory.Exists(extractDirectory))
        {
            Directory.Delete(extractDirectory, true);
        }

        progress?.Invoke("platform_extract", 0, "正在解压平台更新包…");
        await Task.Run(() => _sevenZipService.ExtractArchive(packagePath, extractDirectory, (percent, detail) => progress?.Invoke("platform_extract", percent, detail)), cancellationToken).ConfigureAwait(false);
        await WaitIfPausedAsync(executionController, cancellationToken).ConfigureAwait(false);

        var newFilesRoot = FindPackageRoot(extractDirectory);
        var executableName = Path.GetFileName(RuntimeInfo.ExecutablePath);
        if (!File.Exists(Path.Combine(newFilesRoot, executableName)))
        {
            throw new InvalidDataException($"平台更新包中缺少 {executableName}。");
        }

        progress?.Invoke("platform_extract", 100, "平台更新包已解压，正在启动更新程序…");
        LaunchUpdater(stagingRoot, newFilesRoot, RuntimeInfo.ApplicationRoot, executableName);
    }

    private static async Task WaitIfPausedAsync(TaskExecutionController? executionController, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (executionController is not null)
        {
            await executionController.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private static void VerifyPackage(string packagePath, PlatformClientReleaseInfo release)
    {
        var length = new FileInfo(packagePath).Length;
        if (release.PackageSizeBytes > 0 && length != release.PackageSizeBytes)
        {
            File.Delete(packagePath);
            throw new InvalidDataException($"平台更新包大小不一致（应为 {release.PackageSizeBytes} 字节，实际 {length} 字节），请重试。");
        }

        if (string.IsNullOrWhiteSpace(release.PackageSha256))
        {
            return;
        }

        using var stream = File.OpenRead(packagePath);
        using var sha256 = SHA256.Create();
        var actual = Convert.ToHexString(sha256.ComputeHash(stream));
        if (!string.Equals(actual, release.PackageSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            stream.Dispose();
            File.Delete(packagePath);
            throw new InvalidDataException("平台更新包校验失败（SHA-256 不一致），请重试。");
        }
    }

    /// <summary>
    /// A package whose only entry is one folder is unwrapped to that folder.
    /// </summary>
    private static string FindPackageRoot(string extractDirectory)
    {
        var directories = Directory.GetDirectories(extractDirectory);
        return directories.Length == 1 && Directory.GetFiles(extractDirectory).Length == 0 ? directories[0] : extractDirectory;
    }

    private static void LaunchUpdater(string stagingRoot, string sourceDirectory, string targetDirectory, string executableName)
    {
        var processId = Process.GetCurrentProcess().Id;
        var targetExecutable = Path.Combine(targetDirectory, executableName);
        ProcessStartInfo startInfo;
        if (Path.DirectorySeparatorChar == '\\')
        {
            var scriptPath = Path.Combine(stagingRoot, "apply-update.cmd");
            var script = string.Join("\r\n",
                "@echo off",
                ":wait",
                $"tasklist /FI \"PID eq {processId}\" | find \"{processId}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
                $"xcopy \"{sourceDirectory}\\*\" \"{targetDirectory}\\\" /E /Y /I /Q >nul",
                $"start \"\" \"{targetExecutable}\"",
                "");
            File.WriteAllText(scriptPath, script, Encoding.Default);
            startInfo = new ProcessStartInfo("cmd.exe", $"/c \"{scriptPath}\"") { WindowStyle = ProcessWindowStyle.Hidden };
        }
        else
        {
            static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";
            var scriptPath = Path.Combine(stagingRoot, "apply-update.sh");
            var script = string.Join("\n",
                "#!/bin/sh",
                $"while kill -0 {processId} 2>/dev/null; do sleep 1; done",
                $"cp -R {Quote(sourceDirectory)}/. {Quote(targetDirectory)}/ && nohup mono {Quote(targetExecutable)} >/dev/null 2>&1 &",
                "");
            File.WriteAllText(scriptPath, script, new UTF8Encoding(false));
            startInfo = new ProcessStartInfo("/bin/sh", $"\"{scriptPath}\"");
        }

        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.WorkingDirectory = stagingRoot;
        Process.Start(startInfo)?.Dispose();
    }
}
