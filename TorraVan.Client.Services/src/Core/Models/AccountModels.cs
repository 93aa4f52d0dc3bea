/*
 * Typed shapes of account responses for System.Text.Json. Snake_case wire names are mapped with
 * JsonPropertyName, and every other name follows whatever naming the serializer options apply.
 * AuthPayload nests the UserProfile that comes back with the token pair.
 */
using System.Text.Json.Serialization;

namespace TorraVan.Client.Core.Models;

public sealed class UserProfile
{
    public int Id { get; set; }

    public string Username { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;

    public string Gender { get; set; } = string.Empty;

    /// <summary>
    /// Role falls back to "user" when the JSON omits it, while the other strings fall back to empty
    /// rather than null.
    /// </summary>
    public string Role { get; set; } = "user";

    [JsonPropertyName("can_upload")]
    public bool CanUpload { get; set; }

    [JsonPropertyName("upload_limit_per_hour")]
    public int UploadLimitPerHour { get; set; }

    [JsonPropertyName("download_limit_bytes_per_hour")]
    public long DownloadLimitBytesPerHour { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;
}

public sealed class AuthPayload
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = string.Empty;

    public UserProfile User { get; set; } = new();
}

public sealed class SimpleMessageResponse
{
    public string? Message { get; set; }
}
