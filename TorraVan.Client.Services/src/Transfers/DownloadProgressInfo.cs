/*
 * Immutable value record holding byte counts, percent, rate, an optional remaining time and detail
 * text.
 */
namespace TorraVan.Client.Services.Transfers;

public sealed record DownloadProgressInfo(
    long DownloadedBytes,
    long TotalBytes,
    int Percent,
    double BytesPerSecond,
    TimeSpan? EstimatedRemaining,
    string Detail
);
