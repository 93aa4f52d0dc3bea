using System.Reflection;

namespace TorraVan.Client.Core.Platform;

/// <summary>
/// 运行时位置与服务地址。客户端与后台服务发布在同一目录，彼此通过 BundledPath 找到对方。
/// </summary>
public static class RuntimeInfo
{
    public const string ApiBaseUrlEnvironmentVariable = "TORRAVAN_API_BASE_URL";
    public const string DefaultApiBaseUrl = "https://games-platform.example/api/v1";

    /// <summary>
    /// 平台 API 根地址：优先读取环境变量 TORRAVAN_API_BASE_URL，未设置时使用默认地址。
    /// </summary>
    public static string ApiBaseUrl
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(ApiBaseUrlEnvironmentVariable);
            return string.IsNullOrWhiteSpace(configured) ? DefaultApiBaseUrl : configured!.Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// 程序所在目录（两个程序共享的安装目录）。
    /// </summary>
    public static string ApplicationRoot { get; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// 当前进程入口程序的完整路径（在 Mono 下同样指向 exe 而不是 mono 宿主）。
    /// </summary>
    public static string ExecutablePath { get; } = ResolveExecutablePath();

    public static string BundledPath(string fileName) => Path.Combine(ApplicationRoot, fileName);

    private static string ResolveExecutablePath()
    {
        var location = Assembly.GetEntryAssembly()?.Location;
        return string.IsNullOrWhiteSpace(location)
            ? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty
            : Path.GetFullPath(location);
    }
}
