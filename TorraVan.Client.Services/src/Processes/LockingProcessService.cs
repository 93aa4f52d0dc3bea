/*
 * Uses the Windows Restart Manager to find the processes that hold the given files or directories
 * open, and can force those processes to exit. Paths are cleaned up, registered in a short-lived
 * Restart Manager session, and queried with a two-step list call whose entries are merged to one
 * per process ID. Termination reuses that lookup and runs taskkill once per process, reporting
 * only those it ended. Every failing native call yields an empty list, the same result as when
 * nothing holds the paths.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TorraVan.Client.Services.Processes;

/// <summary>
/// Windows 下查询文件被哪些进程占用的辅助服务。
/// 这里采用 Restart Manager API，比单纯遍历进程更接近“真的有谁锁住文件”的答案。
/// </summary>
public sealed class LockingProcessService
{
    /// <summary>
    /// Status code RmGetList returns when the array passed in is too small for all entries.
    /// </summary>
    private const int ErrorMoreData = 234;
    /// <summary>
    /// A GUID in "N" form is exactly 32 hex characters, so the slice keeps the whole string.
    /// </summary>
    private const int SessionKeyLength = 32;

    /// <summary>
    /// 给定一组文件或目录路径，返回当前仍占用它们的进程列表。
    /// </summary>
    public IReadOnlyList<LockingProcessInfo> FindLockingProcesses(IEnumerable<string> paths)
    {
        // Blank entries are dropped, the rest made absolute, and paths that do not exist removed;
        // duplicates are merged ignoring case, so "C:\A.txt" and "c:\a.txt" register once.
        var normalizedPaths = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Where(path => File.Exists(path) || Directory.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalizedPaths.Length == 0)
        {
            return Array.Empty<LockingProcessInfo>();
        }

        var sessionKey = Guid.NewGuid().ToString("N")[..SessionKeyLength];
        // A nonzero return means no session was opened, so the method leaves before the try block
        // and never calls RmEndSession.
        if (NativeMethods.RmStartSession(out var sessionHandle, 0, sessionKey) != 0)
        {
            return Array.Empty<LockingProcessInfo>();
        }

        try
        {
            if (NativeMethods.RmRegisterResources(
                    sessionHandle,
                    (uint)normalizedPaths.Length,
                    normalizedPaths,
                    0,
                    null,
                    0,
                    null) != 0)
            {
                return Array.Empty<LockingProcessInfo>();
            }

            var count = 0U;
            var rebootReasons = 0U;
            // The first call passes a null, zero-length array only to learn how many entries are
            // needed.
            var result = NativeMethods.RmGetList(sessionHandle, out var needed, ref count, null, ref rebootReasons);
            if (result == 0 || result == ErrorMoreData)
            {
                if (needed == 0)
                {
                    return Array.Empty<LockingProcessInfo>();
                }

                // The array is sized from the first call; if more processes lock the paths before
                // the second call, that call fails and the method returns an empty list.
                var infos = new RmProcessInfo[needed];
                count = needed;
                result = NativeMethods.RmGetList(sessionHandle, out needed, ref count, infos, ref rebootReasons);
                if (result != 0)
                {
                    return Array.Empty<LockingProcessInfo>();
                }

                // Only the first count entries are filled; a process holding several paths is
                // reported once, with the name fields of its first entry, trimmed and with null
                // turned into an empty string.
                return infos
                    .Take((int)count)
                    .GroupBy(item => (int)item.Process.dwProcessId)
                    .Select(group => new LockingProcessInfo(
                        group.Key,
                        group.First().strAppName?.Trim() ?? string.Empty,
                        group.First().strServiceShortName?.Trim() ?? string.Empty))
                    .ToList();
            }

            return Array.Empty<LockingProcessInfo>();
        }
        finally
        {
            // Runs after every exit path once the session exists, including the early returns
            // above.
            _ = NativeMethods.RmEndSession(sessionHandle);
        }
    }

    /// <summary>
    /// 尝试强制结束所有占用目标路径的进程。
    /// 当前实现直接调用系统 `taskkill`，优点是兼容性稳定，避免在 P/Invoke 里处理进程句柄权限细节。
    /// </summary>
    public IReadOnlyList<LockingProcessInfo> TerminateLockingProcesses(IEnumerable<string> paths)
    {
        var processes = FindLockingProcesses(paths);
        var terminated = new List<LockingProcessInfo>();
        foreach (var process in processes)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "taskkill",
                    Arguments = $"/PID {process.Pid} /T /F",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // WaitForExit has no timeout; if Process.Start returns null, the ExitCode
                // comparison is false and the process is not counted.
                using var started = Process.Start(startInfo);
                started?.WaitForExit();
                if (started?.ExitCode == 0)
                {
                    terminated.Add(process);
                }
            }
            catch
            {
                // 结束某个占用进程失败时，继续处理其余进程，尽量把“强制更新”能关掉的都先关掉。
            }
        }

        return terminated;
    }

    private static class NativeMethods
    {
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        internal static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        internal static extern int RmEndSession(uint dwSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        internal static extern int RmRegisterResources(
            uint dwSessionHandle,
            uint nFiles,
            string[] rgsFileNames,
            uint nApplications,
            [In] object[]? rgApplications,
            uint nServices,
            string[]? rgsServiceNames);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        internal static extern int RmGetList(
            uint dwSessionHandle,
            out uint pnProcInfoNeeded,
            ref uint pnProcInfo,
            [In, Out] RmProcessInfo[]? rgAffectedApps,
            ref uint lpdwRebootReasons);
    }
}
