using System.Runtime.InteropServices;

namespace TorraVan.Client.Services.Processes;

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
