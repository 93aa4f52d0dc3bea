/*
 * Turns the server's role, review-status and upload-task codes into Chinese display labels, and
 * formats timestamps, byte counts and window titles for the WinForms screens. Each method is a
 * pure function of its argument.
 */
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.WinForms.Helpers;

internal static class UiText
{
    /// <summary>
    /// Known role codes map to a label. Any other non-blank value is shown as it is, and null or
    /// whitespace becomes the "unknown" label.
    /// </summary>
    public static string FriendlyRoleName(string? role)
    {
        return role switch
        {
            "user" => "普通用户",
            "admin" => "管理员",
            "super_admin" => "超级管理员",
            _ when !string.IsNullOrWhiteSpace(role) => role,
            _ => "未知",
        };
    }

    public static string FriendlyReviewStatus(string? status)
    {
        return status switch
        {
            "pending" => "待审核",
            "approved" => "已通过",
            "rejected" => "已拒绝",
            _ when !string.IsNullOrWhiteSpace(status) => status,
            _ => "未知",
        };
    }

    /// <summary>
    /// Unlike the role and review mappers, there is no "unknown" label here: unrecognised codes
    /// pass through unchanged and null becomes an empty string.
    /// </summary>
    public static string FriendlyUploadTaskType(string? value)
    {
        return value switch
        {
            "game_submission" => "游戏投稿",
            "game_release" => "游戏更新",
            "platform_client_release" => "平台客户端发布",
            _ => value ?? string.Empty,
        };
    }

    public static string FriendlyUploadTaskStatus(string? value)
    {
        return value switch
        {
            "pending" => "等待处理",
            "running" => "处理中",
            "succeeded" => "已完成",
            "failed" => "失败",
            _ => value ?? string.Empty,
        };
    }

    public static string FormatDateTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Text that parses as a DateTimeOffset is converted to local time. Text that fails to
        // parse is returned unchanged rather than blanked.
        return DateTimeOffset.TryParse(value, out var parsed)
            ? parsed.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss")
            : value;
    }

    public static string FormatGiB(long value)
    {
        // Bytes are divided by 1024 three times and printed with two decimals, so 1073741824 gives
        // "1.00" and 1610612736 gives "1.50". Zero or negative input gives "0.00".
        return value > 0
            ? (value / 1024d / 1024d / 1024d).ToString("F2")
            : "0.00";
    }

    public static string AppTitle(string suffix = "")
    {
        // A blank suffix yields the bare title with no " - " separator.
        return string.IsNullOrWhiteSpace(suffix)
            ? "zenrobex"
            : $"zenrobex - {suffix}";
    }
}
