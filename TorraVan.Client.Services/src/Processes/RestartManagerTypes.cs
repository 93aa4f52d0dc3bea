using System.Runtime.InteropServices;

namespace TorraVan.Client.Services.Processes;

/// <summary>
/// A process locking a file (from Restart Manager).
/// </summary>
public sealed record LockingProcessInfo(int Pid, string AppName, string ServiceShortName);

internal enum RmAppType
{
}

/// <summary>
/// Win32 RM_PROCESS_INFO; layout must match the native struct, RmGetList fills it.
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

/// <summary>
/// Sequential layout keeps the two 32-bit halves in native FILETIME order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FileTime
{
    public uint dwLowDateTime;
    public uint dwHighDateTime;
}

/// <summary>
/// Process id plus start time identify a process even if its id is reused.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct RmUniqueProcess
{
    public uint dwProcessId;
    public FileTime ProcessStartTime;
}
