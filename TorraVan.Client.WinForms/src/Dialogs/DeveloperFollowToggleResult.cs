using TorraVan.Client.Core.Models;

namespace TorraVan.Client.WinForms.Dialogs;

/// <summary>
/// 开发者关注/取消关注的操作回执。
/// </summary>
public sealed record DeveloperFollowToggleResult(
    DeveloperProfileSummary Profile,
    string Message);
