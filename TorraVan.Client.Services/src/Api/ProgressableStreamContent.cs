/*
 * Streams an upload body from a source stream into the HTTP request in 80 KB chunks, optionally
 * waiting on a shared execution controller before each read. Progress goes to an async callback as
 * a percentage and a status message. The source is rewound first when it can seek. The percentage
 * is held below 100 even after every byte is sent, and the callback runs only when the
 * whole-number percent changes.
 */
using System.Net;
using System.Net.Http.Headers;
using TorraVan.Client.Services.Transfers;

namespace TorraVan.Client.Services.Api;

internal sealed class ProgressableStreamContent : HttpContent
{
    private const int DefaultBufferSize = 81920;
    private readonly Stream _source;
    private readonly long _length;
    private readonly Func<int, string, Task>? _progress;
    private readonly TaskExecutionController? _executionController;

    public ProgressableStreamContent(
        Stream source,
        long length,
        Func<int, string, Task>? progress,
        TaskExecutionController? executionController = null)
    {
        _source = source;
        // A negative length is clamped to zero, and zero is treated as an unknown length both here
        // and in TryComputeLength.
        _length = Math.Max(0, length);
        _progress = progress;
        _executionController = executionController;
        Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        return SerializeToStreamAsync(stream, context, CancellationToken.None);
    }

    private async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        // Rewinds a seekable source so that a second serialization of this content, such as a
        // resend, starts again from the first byte.
        if (_source.CanSeek && _source.Position != 0)
        {
            _source.Seek(0, SeekOrigin.Begin);
        }

        var buffer = new byte[DefaultBufferSize];
        long totalRead = 0;
        int lastPercent = -1;
        while (true)
        {
            if (_executionController is not null)
            {
                // The pause check runs before each read, so a pause takes effect at a chunk
                // boundary after the previous write has finished.
                await _executionController.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
            }

            int read = await _source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }

            await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            totalRead += read;
            if (_progress is not null)
            {
                int percent;
                string message;
                if (_length <= 0)
                {
                    // With no known length there is no real percentage, so the report is 0 until
                    // data has been read and 99 after that.
                    percent = totalRead > 0 ? 99 : 0;
                    message = "正在上传压缩包…";
                }
                else
                {
                    // Example: 40 MB read of 100 MB gives floor(40 * 100 / 100) = 40; Min keeps a
                    // source longer than the declared length from going past 100.
                    percent = Math.Min(100, (int)Math.Floor(totalRead * 100d / _length));
                    double uploadedMb = totalRead / 1024d / 1024d;
                    double totalMb = _length / 1024d / 1024d;
                    message = $"已上传 {uploadedMb:F1}MB / {totalMb:F1}MB";
                    // HTTP content serialization reports as soon as local bytes are handed off.
                    // Keep 100% for the final 200 response; otherwise the UI claims the upload is
                    // complete while the server is still waiting or validating the multipart body.
                    if (totalRead >= _length)
                    {
                        percent = Math.Min(percent, 99);
                        message = $"本地数据已发送 {uploadedMb:F1}MB / {totalMb:F1}MB，正在等待服务器确认…";
                    }
                }

                // Example: a 100 MB upload in 80 KB chunks takes 1280 writes, but at most 100
                // distinct percent values reach the callback.
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    await _progress(percent, message).ConfigureAwait(false);
                }
            }
        }

        // Flushes so that buffered bytes reach the transport before serialization finishes.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports a length only when one is known; a zero or negative length is sent chunked, since
    /// Content-Length 0 would not let the data through.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = _length;
        return _length > 0;
    }
}
