/*
 * Plays the app's built-in notification sound from an embedded resource without blocking the
 * caller. PlayDefault gets the sound bytes from GetDefaultSoundBytes, which loads them once under
 * a lock and caches them for later calls. It then plays a separate buffer on a background task.
 * Every outcome is reported to the optional log service: missing resource, scheduled, finished, or
 * failed.
 */
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using TorraVan.Client.Core.Logging;

namespace TorraVan.Client.WinForms.Services;

internal static class NotificationSoundPlayer
{
    private const string DefaultSoundFileName = "NewMessage.wav";

    private static readonly object SyncRoot = new();
    /// <summary>
    /// Stays null until a resource is found and read, so a failed lookup is tried again on the next
    /// call.
    /// </summary>
    private static byte[]? _defaultSoundBytes;

    // 播放当前客户端内置的默认通知音效。
    public static void PlayDefault(ClientLogService? logService = null)
    {
        byte[] playbackBuffer;
        try
        {
            var soundBytes = GetDefaultSoundBytes();
            if (soundBytes == null || soundBytes.Length == 0)
            {
                logService?.Warning("notification.sound.missing", "未找到可用的通知音效资源。");
                return;
            }

            // Playback gets its own array rather than the shared cached one.
            playbackBuffer = soundBytes.ToArray();
            logService?.Info(
                "notification.sound.schedule",
                "已计划播放通知音效。",
                new Dictionary<string, object?>
                {
                    ["bytes"] = playbackBuffer.Length,
                    ["file_name"] = DefaultSoundFileName
                });

            // The task is fire-and-forget, so PlaySync blocks only the pool thread and the caller
            // returns at once.
            _ = Task.Run(() =>
            {
                try
                {
                    using var soundStream = new MemoryStream(playbackBuffer, false);
                    using var player = new SoundPlayer(soundStream);
                    player.Load();
                    player.PlaySync();
                    logService?.Info(
                        "notification.sound.played",
                        "通知音效播放完成。",
                        new Dictionary<string, object?>
                        {
                            ["file_name"] = DefaultSoundFileName
                        });
                }
                catch (Exception ex)
                {
                    logService?.Error(
                        "notification.sound.failed",
                        "播放通知音效失败。",
                        new Dictionary<string, object?>
                        {
                            ["file_name"] = DefaultSoundFileName
                        },
                        ex);
                }
            });
        }
        catch (Exception ex)
        {
            logService?.Error("notification.sound.unexpected", "准备播放通知音效时发生异常。", null, ex);
        }
    }

    // 缓存并返回工程化资源中的默认通知音效字节数组，供所有播放尝试共用。
    private static byte[]? GetDefaultSoundBytes()
    {
        lock (SyncRoot)
        {
            if (_defaultSoundBytes != null)
            {
                return _defaultSoundBytes;
            }

            var assembly = typeof(NotificationSoundPlayer).Assembly;
            // Manifest names carry the assembly's namespace path. Only the case-insensitive suffix
            // ".sound.NewMessage.wav" is matched, and the first match wins.
            var resourceName = assembly
                .GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(
                    $".sound.{DefaultSoundFileName}",
                    StringComparison.OrdinalIgnoreCase));
            // Null is returned without caching, so PlayDefault logs "missing" and later calls look
            // again.
            if (resourceName == null)
            {
                return null;
            }

            using var resourceStream = assembly.GetManifestResourceStream(resourceName);
            if (resourceStream == null)
            {
                return null;
            }

            using var memoryStream = new MemoryStream();
            resourceStream.CopyTo(memoryStream);
            _defaultSoundBytes = memoryStream.ToArray();
            return _defaultSoundBytes;
        }
    }
}
