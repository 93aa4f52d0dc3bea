/*
 * Downloads an HTTP response body to a file, resuming a partial file when the server answers with
 * a matching byte range. DownloadToFileAsync asks the caller's response factory for content from
 * the existing length, lets ShouldAppend decide between appending and starting over, then copies
 * the body in 1 MB reads, waiting at each read while paused. After every write it reports progress
 * built from bytes so far, this call's transfer rate and the expected size.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;

namespace TorraVan.Client.Services.Transfers;

public sealed class ResumableDownloadService
{
    private const int ChunkSize = 1024 * 1024;

    public async Task DownloadToFileAsync(
        Func<long?, CancellationToken, Task<HttpResponseMessage>> responseFactory,
        string targetPath,
        long expectedSize,
        Action<DownloadProgressInfo>? progress,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? ".");
        var existingLength = File.Exists(targetPath) ? new FileInfo(targetPath).Length : 0L;
        // A local file already at or past the expected size is deleted and fetched in full, since
        // no range is left to request.
        if (expectedSize > 0 && existingLength >= expectedSize && File.Exists(targetPath))
        {
            File.Delete(targetPath);
            existingLength = 0L;
        }

        if (executionController is not null)
        {
            await executionController.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
        }
        // A null offset asks for the whole body; a positive one is the byte position to resume
        // from.
        using var response = await responseFactory(existingLength > 0 ? existingLength : null, cancellationToken).ConfigureAwait(false);
        var append = ShouldAppend(response, existingLength);
        // When the server ignores the range the body starts at byte 0, so the partial file is
        // deleted and written fresh.
        if (!append && existingLength > 0 && File.Exists(targetPath))
        {
            File.Delete(targetPath);
            existingLength = 0L;
        }

        using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new FileStream(
            targetPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.Read,
            ChunkSize,
            true);

        var downloaded = existingLength;
        var transferWatch = Stopwatch.StartNew();
        // The first report comes before any read, so a resumed position shows at once.
        progress?.Invoke(BuildProgressInfo(downloaded, expectedSize, existingLength, transferWatch.Elapsed));
        var buffer = new byte[ChunkSize];
        while (true)
        {
            if (executionController is not null)
            {
                await executionController.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
            }
            var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            downloaded += read;
            progress?.Invoke(BuildProgressInfo(downloaded, expectedSize, existingLength, transferWatch.Elapsed));
        }
    }

    /// <summary>
    /// Appends only on 206 Partial Content whose Content-Range starts exactly at the local length.
    /// With 5,000,000 bytes on disk, a range starting at 5,000,000 appends; a 200 reply or any
    /// other start restarts the file.
    /// </summary>
    private static bool ShouldAppend(HttpResponseMessage response, long existingLength)
    {
        if (existingLength <= 0)
        {
            return false;
        }

        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            return false;
        }

        if (response.Content.Headers.ContentRange is not { From: not null } contentRange)
        {
            return false;
        }

        return contentRange.From == existingLength;
    }

    private static DownloadProgressInfo BuildProgressInfo(long downloadedBytes, long totalBytes, long existingLength, TimeSpan elapsed)
    {
        // Long arithmetic before the clamp: 4 MB of 10 MB gives 40.
        var percent = totalBytes > 0
            ? Math.Clamp((int)(downloadedBytes * 100L / totalBytes), 0, 100)
            : 0;

        // Speed counts only bytes from this call, so resumed bytes don't inflate it, and stays 0
        // for the first 0.2 s. With 2 MB resumed and 4 MB now after 4 s, speed is 512 KB/s, and
        // the 6 MB left of 10 MB gives an estimate of 12 s.
        var transferredThisSession = Math.Max(0L, downloadedBytes - existingLength);
        var speedBytesPerSecond = elapsed.TotalSeconds > 0.2
            ? transferredThisSession / elapsed.TotalSeconds
            : 0d;

        TimeSpan? estimatedTimeRemaining = null;
        if (speedBytesPerSecond > 1 && totalBytes > downloadedBytes)
        {
            var remainingSeconds = (totalBytes - downloadedBytes) / speedBytesPerSecond;
            estimatedTimeRemaining = TimeSpan.FromSeconds(remainingSeconds);
        }

        var speedText = speedBytesPerSecond > 0 ? FormatBytes(speedBytesPerSecond) + "/s" : "计算中";
        var etaText = estimatedTimeRemaining is null ? "计算中" : FormatDuration(estimatedTimeRemaining.Value);
        var statusText =
            $"已下载 {FormatBytes(downloadedBytes)} / {FormatBytes(Math.Max(0, totalBytes))}；速度 {speedText}；预计剩余 {etaText}";
        return new DownloadProgressInfo(downloadedBytes, totalBytes, percent, speedBytesPerSecond, estimatedTimeRemaining, statusText);
    }

    /// <summary>
    /// Binary units, so 1536 bytes reads 1.5KB.
    /// </summary>
    private static string FormatBytes(double bytes)
    {
        if (bytes >= 1024d * 1024d * 1024d) return $"{bytes / (1024d * 1024d * 1024d):F2}GB";
        if (bytes >= 1024d * 1024d) return $"{bytes / (1024d * 1024d):F1}MB";
        if (bytes >= 1024d) return $"{bytes / 1024d:F1}KB";
        return $"{bytes:F0}B";
    }

    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalHours >= 1)
        {
            // Whole hours are counted past a day, so 26 hours reads 26:00:00.
            return ((int)duration.TotalHours).ToString(CultureInfo.InvariantCulture) + duration.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
        }

        // Under an hour the minutes are not padded: 75 s reads 1:15.
        return duration.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }
}
