using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Services.GameLibrary;

/// <summary>
/// 把安装记录中的存档路径（相对安装目录，或绝对 / 含环境变量的路径）解析为本地存档文件或目录。
/// </summary>
public static class SavePathResolver
{
    public static string? ResolveSaveTarget(InstalledGameRecord record)
    {
        var savePath = Environment.ExpandEnvironmentVariables((record.SavePath ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(savePath))
        {
            return null;
        }

        if (Path.IsPathRooted(savePath) && !savePath.StartsWith("\\", StringComparison.Ordinal))
        {
            return Path.GetFullPath(savePath);
        }

        var relativePath = NormalizeRelativePath(savePath);
        if (string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(record.InstallDir))
        {
            return null;
        }

        return Path.Combine(Path.GetFullPath(record.InstallDir), relativePath.Replace('\\', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// 返回相对安装目录、反斜杠分隔的存档路径；空白、绝对路径、以反斜杠开头或含 . / .. 段时返回空串。
    /// </summary>
    public static string NormalizeRelativePath(string? savePath)
    {
        var normalized = (savePath ?? string.Empty).Trim().Replace('/', '\\');
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized) || normalized.StartsWith("\\", StringComparison.Ordinal) || normalized.Contains("%"))
        {
            return string.Empty;
        }

        var segments = normalized.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        if (segments.Length == 0 || segments.Any(part => part is "." or ".."))
        {
            return string.Empty;
        }

        return string.Join("\\", segments);
    }
}
