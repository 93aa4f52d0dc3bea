using System.Security.Cryptography;
using System.Text;

namespace TorraVan.Client.Services.CloudSaves;

/// <summary>
/// Save hash: a file's SHA-256; for a folder, the SHA-256 of its sorted (relative path, hash) list,
/// independent of the folder's name, location and timestamps. Null when the save does not exist.
/// </summary>
public sealed class SaveContentHashService
{
    public string? Compute(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (File.Exists(path))
        {
            return HashFile(path!);
        }

        if (!Directory.Exists(path))
        {
            return null;
        }

        var root = Path.GetFullPath(path);
        var listing = new StringBuilder("dir\n");
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                     .Select(item => Relative(root, item))
                     .OrderBy(item => item, StringComparer.Ordinal))
        {
            listing.Append("d ").Append(directory).Append('\n');
        }

        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Select(item => (Relative: Relative(root, item), FullPath: item))
                     .OrderBy(item => item.Relative, StringComparer.Ordinal))
        {
            listing.Append("f ").Append(file.Relative).Append(' ').Append(HashFile(file.FullPath)).Append('\n');
        }

        return Hex(SHA256.HashData(Encoding.UTF8.GetBytes(listing.ToString())));
    }

    private static string Relative(string root, string path)
        => Path.GetRelativePath(root, path).Replace('\\', '/');

    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(stream));
    }

    private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
}
