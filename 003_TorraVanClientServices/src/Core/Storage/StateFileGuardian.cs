using System.Text.Json;

namespace TorraVan.Client.Core.Storage;

/// <summary>
/// 守护共享状态文件：为内容有效的文件保留最近一次的备份，文件被截断或写坏时从备份恢复，
/// 并清理异常退出遗留的临时文件。目录变化会立即触发一次检查，另有定时巡检兜底。
/// </summary>
public sealed class StateFileGuardian : IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StaleTempAge = TimeSpan.FromMinutes(10);
    private readonly SemaphoreSlim _changeSignal = new(0, 1);
    private readonly List<FileSystemWatcher> _watchers = new();

    public StateFileGuardian()
    {
        foreach (var directory in AppPaths.GuardedStateFiles.Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var watcher = new FileSystemWatcher(directory!, "*.json") { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
                watcher.Changed += (_, _) => SignalChange();
                watcher.Created += (_, _) => SignalChange();
                watcher.Renamed += (_, _) => SignalChange();
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception)
            {
                // 无法监听时只依靠定时巡检。
            }
        }
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            CheckAll();
            try
            {
                await _changeSignal.WaitAsync(CheckInterval, cancellationToken).ConfigureAwait(false);
                // 合并短时间内的连续写入。
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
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
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }

        _watchers.Clear();
    }

    private static bool CheckFile(string path)
    {
        var backupPath = Path.Combine(AppPaths.StateBackupRoot, Path.GetFileName(path) + ".bak");
        return StateFileStore.WithLock(path, () =>
        {
            RemoveStaleTempFiles(path);
            if (!File.Exists(path))
            {
                return false;
            }

            var content = File.ReadAllText(path);
            if (IsValidJson(content))
            {
                if (!File.Exists(backupPath) || !string.Equals(File.ReadAllText(backupPath), content, StringComparison.Ordinal))
                {
                    StateFileStore.WriteText(backupPath, content);
                }

                return false;
            }

            if (!File.Exists(backupPath) || !IsValidJson(File.ReadAllText(backupPath)))
            {
                return false;
            }

            File.Copy(backupPath, path, overwrite: true);
            return true;
        });
    }

    private static void RemoveStaleTempFiles(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        foreach (var tempFile in Directory.EnumerateFiles(directory, Path.GetFileName(path) + ".*.tmp"))
        {
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(tempFile) > StaleTempAge)
            {
                File.Delete(tempFile);
            }
        }
    }

    private static bool IsValidJson(string content)
    {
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

    private void SignalChange()
    {
        lock (_changeSignal)
        {
            if (_changeSignal.CurrentCount == 0)
            {
                _changeSignal.Release();
            }
        }
    }
}
