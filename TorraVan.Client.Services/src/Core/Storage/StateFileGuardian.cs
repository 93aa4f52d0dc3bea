/*
 * Background loop that checks every guarded state file right away and then every 30 seconds until
 * cancelled. Each file is checked under the store's lock for that path. Content that parses as
 * JSON is copied to a ".bak" file under the backup root. Empty, whitespace-only or unparsable
 * content is replaced by that backup, but only if the backup itself parses. I/O and access errors
 * are swallowed per file, so one failing file does not stop the others.
 */
using System.Text.Json;

namespace TorraVan.Client.Core.Storage;

/// <summary>
/// Guards the shared state files: keeps a backup of each valid file and restores
/// a truncated or corrupted file from it. Checks run on a timer.
/// </summary>
public sealed class StateFileGuardian : IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The check runs before the wait, so the first pass happens as soon as the loop starts.
    /// Cancellation during the delay ends the method normally instead of throwing.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            CheckAll();
            try
            {
                await Task.Delay(CheckInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private static void CheckAll()
    {
        foreach (var path in AppPaths.GuardedStateFiles)
        {
            try
            {
                CheckFile(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public void Dispose()
    {
    }

    private static bool CheckFile(string path)
    {
        var backupPath = Path.Combine(AppPaths.StateBackupRoot, Path.GetFileName(path) + ".bak");
        // Runs under the store's lock, so the file is not read or copied while a store writer is
        // replacing it.
        return StateFileStore.WithLock(path, () =>
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var content = File.ReadAllText(path);
            if (IsValidJson(content))
            {
                // The ordinal comparison skips rewriting a backup that already matches, so an
                // unchanged file causes no write every 30 seconds.
                if (!File.Exists(backupPath) || !string.Equals(File.ReadAllText(backupPath), content, StringComparison.Ordinal))
                {
                    StateFileStore.WriteText(backupPath, content);
                }

                return false;
            }

            // A missing or invalid backup is never copied over the file; the damaged file is left
            // as it is and false is returned.
            if (!File.Exists(backupPath) || !IsValidJson(File.ReadAllText(backupPath)))
            {
                return false;
            }

            // Returns true only on this path, after a restore.
            File.Copy(backupPath, path, overwrite: true);
            return true;
        });
    }

    private static bool IsValidJson(string content)
    {
        // Empty or whitespace-only text counts as corrupt, so a file truncated to zero bytes is
        // restored.
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        try
        {
            using var _ = JsonDocument.Parse(content);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
