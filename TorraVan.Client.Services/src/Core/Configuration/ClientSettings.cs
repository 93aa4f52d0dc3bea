using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Core.Configuration;

/// <summary>
/// Local settings shared by the client and the background service (one settings.json).
/// </summary>
public sealed class ClientSettings
{
    public string GameLibraryPath { get; set; } = string.Empty;
    public AutoUpdateMode AutoUpdateMode { get; set; } = AutoUpdateMode.AutoCheckOnly;
    public bool AllowBackgroundServiceToLaunchClient { get; set; }
    public bool HideToTrayOnStartup { get; set; }
    public bool CloudSaveEnabled { get; set; } = true;
    public TransferDisplayMode CloudSaveDownloadDisplayMode { get; set; } = TransferDisplayMode.ProgressWindow;
    public TransferDisplayMode CloudSaveUploadDisplayMode { get; set; } = TransferDisplayMode.Silent;
    public NotificationMode GameUpdateNotificationMode { get; set; } = NotificationMode.SystemNotification;
    public NotificationMode PlatformUpdateNotificationMode { get; set; } = NotificationMode.SystemNotification;
    public NotificationMode SubmissionStatusNotificationMode { get; set; } = NotificationMode.SystemNotification;
    public NotificationMode UploadPermissionNotificationMode { get; set; } = NotificationMode.SystemNotification;
    public NotificationMode FollowedDeveloperNotificationMode { get; set; } = NotificationMode.SystemNotification;
    public NotificationMode CloudSaveUploadSuccessNotificationMode { get; set; } = NotificationMode.SystemNotification;
    public string LastUsername { get; set; } = string.Empty;
    public bool RememberLogin { get; set; } = true;
    public bool AutoLogin { get; set; } = true;

    /// <summary>
    /// Refresh token of the logged-in session; empty means no session to restore.
    /// </summary>
    public string RefreshToken { get; set; } = string.Empty;

    public ClientSettings Clone() => (ClientSettings)MemberwiseClone();
}
