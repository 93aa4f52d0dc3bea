using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Core.Configuration;

/// <summary>
/// 客户端与后台服务共用的本地设置（同一个 settings.json）。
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
    /// 已登录会话的刷新令牌；为空表示没有可恢复的会话。
    /// </summary>
    public string RefreshToken { get; set; } = string.Empty;

    public ClientSettings Clone() => (ClientSettings)MemberwiseClone();
}
