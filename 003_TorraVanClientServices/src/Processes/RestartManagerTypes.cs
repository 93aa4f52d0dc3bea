using System.Runtime.InteropServices;

namespace TorraVan.Client.Services.Processes;

/// <summary>
/// 占用文件的进程（来自 Restart Manager）。
/// </summary>
public sealed record LockingProcessInfo(int Pid, string AppName, string ServiceShortName);

internal enum RmAppType
{
    Unknown = 0,
    MainWindow = 1,
    OtherWindow = 2,
    Service = 3,
    Explorer = 4,
    Console = 5,
    Critical = 1000,
}

/// <summary>
/// Win32 RM_PROCESS_INFO，布局必须与原生结构一致，RmGetList 会直接填充它。
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct RmProcessInfo
{
    public RmUniqueProcess Process;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string strAppName;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string strServiceShortName;

    public RmAppType ApplicationType;
    public uint AppStatus;
    public uint TSSessionId;

    [MarshalAs(UnmanagedType.Bool)]
    public bool bRestartable;
}
