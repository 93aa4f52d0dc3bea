using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace TorraVan.Client.Services.GameLibrary;

/// <summary>
/// Runs the 7-Zip CLI (7z / 7z.exe / 7za from the app folder or PATH) to extract, pack and list; blocks.
/// </summary>
public sealed class SevenZipService
{
    private static readonly Regex ProgressPattern = new(@"^\s*(\d{1,3})%\s*(?:\d+\s+)?(?:[-+=]\s+)?(.*)$", RegexOptions.Compiled);
    private readonly string _executablePath;

    public SevenZipService(string? executablePath = null)
    {
        _executablePath = string.IsNullOrWhiteSpace(executablePath) ? LocateExecutable() : executablePath!;
    }

    public void ExtractArchive(string archivePath, string destinationDirectory, Action<int, string>? progress)
    {
        Directory.CreateDirectory(destinationDirectory);
        Run(new[] { "x", "-y", "-bsp1", "-bso0", "-o" + Path.GetFullPath(destinationDirectory).TrimEnd('\\', '/'), archivePath }, null, progress, "解压");
        progress?.Invoke(100, "解压完成。");
    }

    /// <summary>
    /// Packs relative paths under workingDirectory into archivePath; the extension picks .7z or .zip.
    /// </summary>
    public void CreateArchive(string archivePath, string workingDirectory, IEnumerable<string> relativeItems, Action<int, string>? progress = null)
    {
        if (File.Exists(archivePath))
        {
            File.Delete(archivePath);
        }

        var format = Path.GetExtension(archivePath).Equals(".zip", StringComparison.OrdinalIgnoreCase) ? "-tzip" : "-t7z";
        var arguments = new List<string> { "a", format, "-y", "-bsp1", "-bso0", Path.GetFullPath(archivePath), "--" };
        arguments.AddRange(relativeItems);
        Run(arguments, workingDirectory, progress, "压缩");
        progress?.Invoke(100, "压缩完成。");
    }

    /// <summary>
    /// Lists archive entries, paths backslash-separated.
    /// </summary>
    public List<SevenZipEntry> ListArchive(string archivePath)
    {
        var output = Run(new[] { "l", "-slt", archivePath }, null, null, "读取");
        var entries = new List<SevenZipEntry>();
        var started = false;
        SevenZipEntry? current = null;
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (!started)
            {
                started = line.StartsWith("----------", StringComparison.Ordinal);
                continue;
            }

            var separator = line.IndexOf(" = ", StringComparison.Ordinal);
            var name = separator > 0 ? line.Substring(0, separator) : line.TrimEnd(' ', '=');
            var value = separator > 0 ? line.Substring(separator + 3) : string.Empty;
            if (name == "Path")
            {
                current = new SevenZipEntry { Path = value.Replace('/', '\\').Trim('\\') };
                entries.Add(current);
            }
            else if (current is not null && name == "Folder")
            {
                current.IsDirectory |= value.Trim() == "+";
            }
            else if (current is not null && name == "Attributes")
            {
                current.IsDirectory |= value.StartsWith("D", StringComparison.Ordinal);
            }
        }

        return entries.Where(entry => !string.IsNullOrWhiteSpace(entry.Path)).ToList();
    }

    private string Run(IEnumerable<string> arguments, string? workingDirectory, Action<int, string>? progress, string action)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = _executablePath,
            Arguments = string.Join(" ", arguments.Take(1).Append("-sccUTF-8").Concat(arguments.Skip(1)).Select(Quote)),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workingDirectory ?? string.Empty,
        };

        Process process;
        try
        {
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动 7-Zip。");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new InvalidOperationException($"未找到 7-Zip 程序（{_executablePath}），无法{action}压缩包。", ex);
        }

        using (process)
        {
            // Closing stdin makes a password prompt fail instead of hanging.
            process.StandardInput.Close();
            var errorTask = process.StandardError.ReadToEndAsync();
            var output = new StringBuilder();
            var segment = new StringBuilder();
            var lastPercent = -1;
            int ch;
            while ((ch = process.StandardOutput.Read()) >= 0)
            {
                output.Append((char)ch);
                if (ch is '\b' or '\r' or '\n')
                {
                    ReportProgress(segment.ToString(), progress, ref lastPercent);
                    segment.Clear();
                }
                else
                {
                    segment.Append((char)ch);
                }
            }

            ReportProgress(segment.ToString(), progress, ref lastPercent);
            process.WaitForExit();
            var error = errorTask.GetAwaiter().GetResult().Trim();
            // Exit code 1 is a warning (e.g. a file skipped); 2 and above are errors.
            if (process.ExitCode > 1)
            {
                throw new InvalidOperationException($"7-Zip {action}失败（退出码 {process.ExitCode}）：{(string.IsNullOrWhiteSpace(error) ? "压缩包无效或已损坏。" : error)}");
            }

            return output.ToString();
        }
    }

    private static void ReportProgress(string segment, Action<int, string>? progress, ref int lastPercent)
    {
        var match = ProgressPattern.Match(segment);
        if (progress is null || !match.Success)
        {
            return;
        }

        var percent = Math.Min(100, int.Parse(match.Groups[1].Value));
        var detail = match.Groups[2].Value.Trim();
        if (percent != lastPercent || detail.Length > 0)
        {
            lastPercent = percent;
            progress(percent, detail);
        }
    }

    private static string Quote(string argument)
        => argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '"', '\t' }) < 0 ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";

    private static string LocateExecutable()
    {
        var names = Path.DirectorySeparatorChar == '\\' ? new[] { "7z.exe", "7za.exe" } : new[] { "7z", "7za", "7zz" };
        var directories = new[] { AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7-Zip") }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            .Concat(new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => Path.Combine(path, "7-Zip")));
        foreach (var directory in directories.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            foreach (var name in names)
            {
                var candidate = Path.Combine(directory.Trim().Trim('"'), name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return names[0];
    }
}

public sealed class SevenZipEntry
{
    public string Path { get; set; } = string.Empty;

    public bool IsDirectory { get; set; }
}
