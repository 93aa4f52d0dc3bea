namespace TorraVan.Client.Core.Models;

/// <summary>
/// The settings dialog and the controller name the same three choices differently, so the second
/// names are aliases of the first.
/// </summary>
public enum NotificationMode
{
    SystemNotification = 0,
    PlaySound = 1,
    HiddenNotification = 2,
    Toast = SystemNotification,
    SoundOnly = PlaySound,
}

public enum AutoUpdateMode
{
    Disabled = 0,
    AutoCheckOnly = 1,
    AutoDownloadAndInstall = 2,
    NotifyOnly = AutoCheckOnly,
    DownloadAndInstallWhenIdle = AutoDownloadAndInstall,
}

public enum TransferDisplayMode
{
    ProgressWindow = 0,
    Silent = 1,
}
