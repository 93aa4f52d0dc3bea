using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Services.GameLibrary;

/// <summary>
/// Resolves a record's save path (relative to the install folder, absolute or with variables).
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
    /// Install-relative path with backslashes; empty if blank, rooted, \-led or with . or .. parts.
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
