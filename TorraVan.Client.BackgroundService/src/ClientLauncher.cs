using TorraVan.Client.Core.Platform;
using System.Diagnostics;
using System.IO;

namespace TorraVan.Client.BackgroundService;

/// <summary>
/// 在后台服务需要显示客户端时隐藏拉起客户端本体。
/// </summary>
internal static class ClientLauncher
{
    /// <summary>
    /// 以隐藏主窗口的方式启动客户端本体。
    /// </summary>
    public static void LaunchHidden()
    {
        var executablePath = RuntimeInfo.BundledPath("zenrobex.exe");
        // A missing executable skips the launch silently, without an error.
        if (!File.Exists(executablePath))
        {
            return;
        }

        // Falls back to the application root when the path yields no directory. The process is
        // not watched, so its handle is released at once.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = "--background-activation",
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? RuntimeInfo.ApplicationRoot,
            UseShellExecute = true
        });
    }
}
