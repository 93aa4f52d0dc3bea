using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorraVan.Client.Core.Storage;

/// <summary>
/// 客户端与后台服务共享的 JSON 状态文件：按文件加命名互斥锁，写入先落临时文件再整体替换，
/// 读取方永远不会看到写了一半的文件。
/// </summary>
public static class StateFileStore
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// 文件不存在或内容损坏时返回 null（损坏的文件由 StateFileGuardian 从备份恢复）。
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
    /// 在文件锁内读取、修改并写回，返回写回的值。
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
                // 持有者进程已退出，锁已转交给当前线程。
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
