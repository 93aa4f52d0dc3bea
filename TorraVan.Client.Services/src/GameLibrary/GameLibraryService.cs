namespace TorraVan.Client.Services.GameLibrary;

public static class GameLibraryService
{
    /// <summary>
    /// Creates the library folder when needed and returns its absolute path without a trailing
    /// separator.
    /// </summary>
    public static string EnsureLibraryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("游戏库目录不能为空。", nameof(path));
        }

        var fullPath = Path.GetFullPath(path.Trim());
        var root = Path.GetPathRoot(fullPath) ?? string.Empty;
        if (fullPath.Length > root.Length)
        {
            fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        Directory.CreateDirectory(fullPath);
        return fullPath;
    }
}
