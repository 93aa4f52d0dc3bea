/*
 * Uploads a file in chunks through caller-supplied delegates that create a session, read its
 * status, send one chunk and complete it. UploadAsync creates the session, asks which chunk
 * indexes the server already holds, then reads the file in order and sends only the others, each
 * with its SHA-256 and up to three tries. If the server's set still falls short of the chunk
 * count, a second stage rechecks the status and seeks straight to each missing chunk. The complete
 * delegate is called last, and its result is returned.
 */
using System.Security.Cryptography;
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Services.Transfers;

public sealed class ChunkedUploadService
{
    private const int DefaultChunkSize = 1024 * 1024;
    /// <summary>
    /// Total attempts per chunk: one send plus two repeats.
    /// </summary>
    private const int MaxChunkRetries = 3;

    public async Task<T> UploadAsync<T>(
        Func<long, int, CancellationToken, Task<UploadSessionCreateResponse>> createSessionAsync,
        Func<string, CancellationToken, Task<UploadSessionStatusResponse>> getSessionStatusAsync,
        Func<string, int, byte[], string, CancellationToken, Task<UploadSessionChunkResponse>> uploadChunkAsync,
        Func<string, CancellationToken, Task<T>> completeSessionAsync,
        string filePath,
        Func<int, string, Task>? progress = null,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
    {
        var fileInfo = new FileInfo(filePath);
        // Rounds up so a partial tail gets its own chunk: a 2.5 MB file gives 3 chunks, and an
        // empty file gives 0.
        var totalChunks = (int)Math.Ceiling(fileInfo.Length / (double)DefaultChunkSize);
        var session = await createSessionAsync(fileInfo.Length, totalChunks, cancellationToken).ConfigureAwait(false);
        // The file is cut at the size the server returns, so the count follows that size.
        if (session.ChunkSizeBytes > 0)
        {
            totalChunks = (int)Math.Ceiling(fileInfo.Length / (double)session.ChunkSizeBytes);
        }

        var status = await getSessionStatusAsync(session.SessionId, cancellationToken).ConfigureAwait(false);
        // Indexes the server already holds are skipped below, which lets an upload resume; the set
        // also drives the progress percent.
        var uploaded = status.ReceivedChunks.ToHashSet();

        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultChunkSize, true);
        // The buffer matches the size the server chunks by, so each read yields one chunk whose
        // index lines up with the server's offsets.
        var buffer = new byte[session.ChunkSizeBytes > 0 ? session.ChunkSizeBytes : DefaultChunkSize];
        var index = 0;
        while (true)
        {
            // Cancellation and pause are checked before each read, so a pause takes hold between
            // chunks.
            cancellationToken.ThrowIfCancellationRequested();
            if (executionController is not null)
            {
                await executionController.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
            }
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }

            // Copies exactly the bytes read, so the shorter last chunk is hashed and sent without
            // stale bytes from the previous read.
            var chunk = buffer.AsSpan(0, read).ToArray();
            if (!uploaded.Contains(index))
            {
                var chunkSha256 = ComputeSha256(chunk);
                await UploadChunkWithRetryAsync(uploadChunkAsync, session.SessionId, index, chunk, chunkSha256, cancellationToken).ConfigureAwait(false);
                uploaded.Add(index);
            }

            index++;
            if (progress is not null)
            {
                // Counts every held chunk, skipped or sent; Math.Max avoids dividing by zero for
                // an empty file. With 4 chunks and 3 held, 3 * 100 / 4 gives 75.
                var percent = Math.Clamp((int)Math.Round(uploaded.Count * 100d / Math.Max(1, totalChunks)), 0, 100);
                await progress(
                    percent,
                    uploaded.Contains(index - 1)
                        ? $"正在上传分块 {Math.Min(uploaded.Count, totalChunks)}/{totalChunks}"
                        : $"正在校验分块 {index}/{totalChunks}")
                    .ConfigureAwait(false);
            }
        }

        // The reading loop ends at end of file; this catches a server that still lacks indexes,
        // and the second stage asks the server again rather than trusting the local set.
        if (uploaded.Count < totalChunks)
        {
            await RetryMissingChunksAsync(
                    getSessionStatusAsync,
                    uploadChunkAsync,
                    session.SessionId,
                    filePath,
                    status.ChunkSizeBytes > 0 ? status.ChunkSizeBytes : DefaultChunkSize,
                    totalChunks,
                    progress,
                    executionController,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return await completeSessionAsync(session.SessionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes up to two passes, each starting from a fresh server status and returning early once
    /// the server reports at least totalChunks indexes. If chunks are still missing after both
    /// passes, it throws InvalidOperationException, so completion is never requested.
    /// </summary>
    private static async Task RetryMissingChunksAsync(
        Func<string, CancellationToken, Task<UploadSessionStatusResponse>> getSessionStatusAsync,
        Func<string, int, byte[], string, CancellationToken, Task<UploadSessionChunkResponse>> uploadChunkAsync,
        string sessionId,
        string filePath,
        int chunkSize,
        int totalChunks,
        Func<int, string, Task>? progress,
        TaskExecutionController? executionController,
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var status = await getSessionStatusAsync(sessionId, cancellationToken).ConfigureAwait(false);
            var uploaded = status.ReceivedChunks.ToHashSet();
            if (uploaded.Count >= totalChunks)
            {
                return;
            }

            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, chunkSize, true);
            for (var index = 0; index < totalChunks; index++)
            {
                if (uploaded.Contains(index))
                {
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();
                if (executionController is not null)
                {
                    await executionController.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                }
                // The cast to long keeps the offset from overflowing: index 3000 at 1 MB is about
                // 3.1 billion, past int.MaxValue.
                stream.Seek((long)index * chunkSize, SeekOrigin.Begin);
                // The last chunk may be shorter; an index at or past the file's end gives zero or
                // less and is skipped.
                var chunkLength = (int)Math.Min(chunkSize, stream.Length - stream.Position);
                if (chunkLength <= 0)
                {
                    continue;
                }

                var buffer = new byte[chunkLength];
                var read = await stream.ReadAsync(buffer.AsMemory(0, chunkLength), cancellationToken).ConfigureAwait(false);
                if (read <= 0)
                {
                    continue;
                }

                var chunk = buffer.AsSpan(0, read).ToArray();
                var chunkSha256 = ComputeSha256(chunk);
                await UploadChunkWithRetryAsync(uploadChunkAsync, sessionId, index, chunk, chunkSha256, cancellationToken).ConfigureAwait(false);
                uploaded.Add(index);

                if (progress is not null)
                {
                    // Percent counts the chunks fetched at the start of the pass plus those sent
                    // since.
                    var percent = Math.Clamp((int)Math.Round(uploaded.Count * 100d / Math.Max(1, totalChunks)), 0, 100);
                    await progress(percent, $"正在补传缺失分块 {index + 1}/{totalChunks}").ConfigureAwait(false);
                }
            }
        }

        var finalStatus = await getSessionStatusAsync(sessionId, cancellationToken).ConfigureAwait(false);
        if (finalStatus.ReceivedChunks.Count < totalChunks)
        {
            throw new InvalidOperationException("仍有上传分块缺失，无法完成上传。");
        }
    }

    /// <summary>
    /// Waits 500 ms after each of the first failures. The filter catches only those, so the final
    /// attempt's exception leaves the method as thrown; a canceled token makes the delay throw and
    /// ends the retries.
    /// </summary>
    private static async Task UploadChunkWithRetryAsync(
        Func<string, int, byte[], string, CancellationToken, Task<UploadSessionChunkResponse>> uploadChunkAsync,
        string sessionId,
        int chunkIndex,
        byte[] chunk,
        string chunkSha256,
        CancellationToken cancellationToken)
    {
        Exception? lastException = null;
        for (var attempt = 0; attempt < MaxChunkRetries; attempt++)
        {
            try
            {
                await uploadChunkAsync(sessionId, chunkIndex, chunk, chunkSha256, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < MaxChunkRetries - 1)
            {
                lastException = ex;
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            }
        }

        throw lastException ?? new InvalidOperationException("上传分块失败。");
    }

    private static string ComputeSha256(byte[] data)
    {
        // SHA-256 as 64 lowercase hex characters, the form sent with each chunk.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }
}
