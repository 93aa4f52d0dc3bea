using System.Diagnostics;
using System.Runtime.CompilerServices;
using TorraVan.Client.Core.Logging;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Core.Utilities;
using TorraVan.Client.Services.Api;

namespace TorraVan.Client.Services.Logging;

/// <summary>
/// Uploads the current run's log entries (POST /client-logs). Each upload sends only the entries
/// logged since the last successful upload of the same log service, whichever coordinator made
/// it, so the crash handler and the personal center never send an entry twice.
/// </summary>
public sealed class ClientLogUploadCoordinator
{
    private static readonly SemaphoreSlim UploadLock = new(1, 1);
    private static readonly ConditionalWeakTable<ClientLogService, ClientLogEntry> LastUploaded = new();
    private readonly string _clientVersion;

    public ClientLogUploadCoordinator(string? clientVersion = null)
    {
        _clientVersion = string.IsNullOrWhiteSpace(clientVersion) ? ResolveClientVersion() : clientVersion!.Trim();
    }

    /// <summary>
    /// Returns the number of entries sent (0 when there was nothing new).
    /// </summary>
    public async Task<int> UploadCurrentSessionAsync(ApiClient apiClient, ClientLogService logService, CancellationToken cancellationToken = default)
    {
        await UploadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var package = logService.CreateUploadPackage(_clientVersion);
            if (LastUploaded.TryGetValue(logService, out var lastEntry))
            {
                var lastIndex = package.Logs.IndexOf(lastEntry);
                if (lastIndex >= 0)
                {
                    package.Logs.RemoveRange(0, lastIndex + 1);
                }
            }

            if (package.Logs.Count == 0)
            {
                return 0;
            }

            await apiClient.UploadLogsAsync(package, cancellationToken).ConfigureAwait(false);
            LastUploaded.Remove(logService);
            LastUploaded.Add(logService, package.Logs[package.Logs.Count - 1]);
            return package.Logs.Count;
        }
        finally
        {
            UploadLock.Release();
        }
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
