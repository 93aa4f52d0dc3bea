using System.Diagnostics;
using TorraVan.Client.Core.Logging;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Core.Utilities;
using TorraVan.Client.Services.Api;

namespace TorraVan.Client.Services.Logging;

/// <summary>
/// Uploads the current run's log entries (POST /client-logs).
/// </summary>
public sealed class ClientLogUploadCoordinator
{
    private readonly string _clientVersion;

    public ClientLogUploadCoordinator(string? clientVersion = null)
    {
        _clientVersion = string.IsNullOrWhiteSpace(clientVersion) ? ResolveClientVersion() : clientVersion!.Trim();
    }

    /// <summary>
    /// Returns the number of entries sent (0 when the run has none).
    /// </summary>
    public async Task<int> UploadCurrentSessionAsync(ApiClient apiClient, ClientLogService logService, CancellationToken cancellationToken = default)
    {
        var package = logService.CreateUploadPackage(_clientVersion);
        if (package.Logs.Count == 0)
        {
            return 0;
        }

        await apiClient.UploadLogsAsync(package, cancellationToken).ConfigureAwait(false);
        return package.Logs.Count;
    }

    private static string ResolveClientVersion()
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(RuntimeInfo.ExecutablePath);
            foreach (var candidate in new[] { info.FileVersion, info.ProductVersion })
            {
                if (VersionHelper.TryParse(candidate, out var version) && !string.IsNullOrWhiteSpace(candidate))
                {
                    return version.ToString(4);
                }
            }
        }
        catch
        {
            // A missing or unreadable executable leaves the version empty.
        }

        return string.Empty;
    }
}
