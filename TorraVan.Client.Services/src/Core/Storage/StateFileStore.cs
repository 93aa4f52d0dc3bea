using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorraVan.Client.Core.Storage;

/// <summary>
/// JSON state files shared by the client and the service: a named mutex per file, and writes go to a
/// temp file that then replaces the file, so a reader never sees half a file.
/// </summary>
public static class StateFileStore
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Null when the file is missing or damaged (StateFileGuardian restores a damaged one from its backup).
    /// </summary>
    public static T? Read<T>(string path) where T : class
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                return JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(50);
            }
        }
    }

    public static void Write<T>(string path, T value)
        => WriteText(path, JsonSerializer.Serialize(value, JsonOptions));

    public static void WriteText(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(tempPath, content, new UTF8Encoding(false));
        if (File.Exists(path))
        {
            File.Replace(tempPath, path, null);
        }
        else
        {
            File.Move(tempPath, path);
        }
    }

    /// <summary>
    /// Reads, changes and writes back under the file lock; returns the value written.
    /// </summary>
    public static T Update<T>(string path, Func<T?, T> update) where T : class
        => WithLock(path, () =>
        {
            var value = update(Read<T>(path));
            Write(path, value);
            return value;
        });

    public static TResult WithLock<TResult>(string path, Func<TResult> action)
    {
        using var mutex = new Mutex(false, LockName(path));
        try
        {
            try
            {
                mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // The holder exited; the lock now belongs to this thread.
            }

            return action();
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    private static string LockName(string path)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()));
        return "Local\\TorraVanGamePlatform.State." + Convert.ToHexString(hash, 0, 12);
    }
}
