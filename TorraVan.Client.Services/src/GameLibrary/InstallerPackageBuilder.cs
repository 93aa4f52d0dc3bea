/*
 * Produces the client installer with the NSIS compiler. It checks that the source folder holds the
 * client executable and that the version is valid, then finds makensis and writes an NSIS script
 * into a folder per version under the output root. It deletes any installer left there, runs
 * makensis with both output streams collected into one buffer, and returns the installer path only
 * if the exit code is zero and the file now exists. The script installs per user, under the local
 * application data folder and HKCU.
 */
using System.Diagnostics;
using System.Text;
using TorraVan.Client.Core.Storage;
using TorraVan.Client.Core.Utilities;

namespace TorraVan.Client.Services.GameLibrary;

/// <summary>
/// Builds the full platform-client installer (an NSIS .exe) from a client publish folder. The
/// installer is per-user: it copies the folder to %LOCALAPPDATA%\Programs\zenrobex, adds desktop and
/// start-menu shortcuts and an uninstaller.
/// </summary>
public sealed class InstallerPackageBuilder
{
    /// <summary>
    /// Must exist in the source folder; both shortcuts and the uninstall icon point to it.
    /// </summary>
    public const string ClientExecutableName = "zenrobex.exe";
    /// <summary>
    /// When set, this compiler path is used or fails outright; there is no search of PATH.
    /// </summary>
    private readonly string? _nsisCompilerPath;
    /// <summary>
    /// Replaces the default output root, DataRoot\platform-release. The version folder is still
    /// added below it.
    /// </summary>
    private readonly string? _outputRootOverride;

    public InstallerPackageBuilder(string? nsisCompilerPath = null, string? outputRootOverride = null)
    {
        _nsisCompilerPath = nsisCompilerPath;
        _outputRootOverride = outputRootOverride;
    }

    /// <summary>
    /// Returns the path of the built installer. Throws when the folder or NSIS is missing or when
    /// makensis fails.
    /// </summary>
    public string BuildFromDirectory(string sourceDirectory, string version, Action<string>? progress = null)
    {
        var source = Path.GetFullPath(sourceDirectory);
        if (!File.Exists(Path.Combine(source, ClientExecutableName)))
        {
            throw new FileNotFoundException($"发布目录中未找到 {ClientExecutableName}：{source}");
        }

        if (!ValidationRules.IsValidVersion(version))
        {
            throw new ArgumentException("版本号必须为四段数字格式，例如 0.2.0.1。", nameof(version));
        }

        var compiler = ResolveCompiler();
        // The trimmed version names both the output folder and the installer file, so building the
        // same version again reuses that folder.
        var outputDirectory = Directory.CreateDirectory(Path.Combine(_outputRootOverride ?? Path.Combine(AppPaths.DataRoot, "platform-release"), version.Trim())).FullName;
        var installerPath = Path.Combine(outputDirectory, $"zenrobex-setup-{version.Trim()}.exe");
        var scriptPath = Path.Combine(outputDirectory, "installer.nsi");
        progress?.Invoke("正在生成 NSIS 脚本…");
        // Written as UTF-8 with a BOM, matching "-INPUTCHARSET UTF8" and "Unicode true", so
        // non-ASCII text in the script survives.
        File.WriteAllText(scriptPath, BuildScript(source, version.Trim(), installerPath), new UTF8Encoding(true));
        // An installer left from an earlier build is removed, so the existence check after the
        // build reflects only this run.
        if (File.Exists(installerPath))
        {
            File.Delete(installerPath);
        }

        progress?.Invoke("正在调用 NSIS 构建安装器…");
        var output = new StringBuilder();
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(compiler, $"-V2 -INPUTCHARSET UTF8 \"{scriptPath}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = outputDirectory
            }
        };
        // The two streams raise events on their own threads, which is why Append locks the shared
        // builder.
        process.OutputDataReceived += (_, e) => Append(output, e.Data);
        process.ErrorDataReceived += (_, e) => Append(output, e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Waiting without a timeout also waits for the redirected streams to finish, so the buffer
        // is complete before the exit code is read.
        process.WaitForExit();
        if (process.ExitCode != 0 || !File.Exists(installerPath))
        {
            throw new InvalidOperationException($"NSIS 构建安装器失败（退出码 {process.ExitCode}）：{output.ToString().Trim()}");
        }

        progress?.Invoke("完整安装器已生成。");
        return installerPath;
    }

    private static void Append(StringBuilder output, string? line)
    {
        if (!string.IsNullOrWhiteSpace(line))
        {
            lock (output)
            {
                output.AppendLine(line);
            }
        }
    }

    private string ResolveCompiler()
    {
        if (!string.IsNullOrWhiteSpace(_nsisCompilerPath))
        {
            return File.Exists(_nsisCompilerPath) ? _nsisCompilerPath! : throw new FileNotFoundException($"未找到 NSIS 编译器：{_nsisCompilerPath}");
        }

        // Windows uses the ".exe" name, other systems the bare name.
        var names = Path.DirectorySeparatorChar == '\\' ? new[] { "makensis.exe" } : new[] { "makensis" };
        // PATH entries are searched first, with spaces and quotes trimmed. Then come the NSIS
        // folders under Program Files (x86) and Program Files, and the first file that exists
        // wins.
        var candidates = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(directory => names.Select(name => Path.Combine(directory.Trim().Trim('"'), name)))
            .Concat(new[] { "ProgramFiles(x86)", "ProgramFiles" }
                .Select(Environment.GetEnvironmentVariable)
                .Where(root => !string.IsNullOrWhiteSpace(root))
                .Select(root => Path.Combine(root!, "NSIS", "makensis.exe")));
        return candidates.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("未找到 NSIS 编译器 makensis，请先安装 NSIS。");
    }

    private static string BuildScript(string source, string version, string installerPath)
    {
        // Quotes a value for NSIS: "$" is doubled and '"' becomes $\", e.g. C:\a$b becomes
        // "C:\a$$b".
        static string Q(string value) => "\"" + value.Replace("$", "$$").Replace("\"", "$\\\"") + "\"";
        const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\zenrobex";
        // RequestExecutionLevel user and HKCU registry keys keep the install per user. The
        // uninstall section removes the desktop shortcut, the start-menu folder, the registry key
        // and the whole install folder.
        var lines = new[]
        {
            "Unicode true",
            "SetCompressor /SOLID lzma",
            "RequestExecutionLevel user",
            "Name \"zenrobex\"",
            $"OutFile {Q(installerPath)}",
            "InstallDir \"$LOCALAPPDATA\\Programs\\zenrobex\"",
            $"VIProductVersion {version}",
            "VIAddVersionKey \"ProductName\" \"zenrobex\"",
            "VIAddVersionKey \"FileDescription\" \"zenrobex 安装程序\"",
            $"VIAddVersionKey \"FileVersion\" \"{version}\"",
            $"VIAddVersionKey \"ProductVersion\" \"{version}\"",
            "Page directory",
            "Page instfiles",
            "UninstPage uninstConfirm",
            "UninstPage instfiles",
            "Section \"Install\"",
            "  SetOutPath \"$INSTDIR\"",
            $"  File /r {Q(Path.Combine(source, "*"))}",
            "  WriteUninstaller \"$INSTDIR\\uninstall.exe\"",
            $"  CreateShortcut \"$DESKTOP\\zenrobex.lnk\" \"$INSTDIR\\{ClientExecutableName}\"",
            "  CreateDirectory \"$SMPROGRAMS\\zenrobex\"",
            $"  CreateShortcut \"$SMPROGRAMS\\zenrobex\\zenrobex.lnk\" \"$INSTDIR\\{ClientExecutableName}\"",
            $"  WriteRegStr HKCU \"{uninstallKey}\" \"DisplayName\" \"zenrobex\"",
            $"  WriteRegStr HKCU \"{uninstallKey}\" \"DisplayVersion\" \"{version}\"",
            $"  WriteRegStr HKCU \"{uninstallKey}\" \"DisplayIcon\" \"$INSTDIR\\{ClientExecutableName}\"",
            $"  WriteRegStr HKCU \"{uninstallKey}\" \"UninstallString\" '\"$INSTDIR\\uninstall.exe\"'",
            "SectionEnd",
            "Section \"Uninstall\"",
            "  Delete \"$DESKTOP\\zenrobex.lnk\"",
            "  RMDir /r \"$SMPROGRAMS\\zenrobex\"",
            $"  DeleteRegKey HKCU \"{uninstallKey}\"",
            "  RMDir /r \"$INSTDIR\"",
            "SectionEnd"
        };
        // Lines are joined with CRLF, and the script ends with a line break.
        return string.Join("\r\n", lines) + "\r\n";
    }
}
