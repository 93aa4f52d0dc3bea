/*
 * Uploads an extracted game package to the server as a JSON manifest plus deduplicated,
 * gzip-compressed chunks of up to 1 MiB each. UploadPackageContentAsync inspects the archive and
 * extracts it into a fresh temp directory. It then builds the manifest by hashing every file block
 * by block, asks the server which chunks and whether the manifest it lacks, and uploads only
 * those. The missing chunks are found by reading the extracted files a second time in the same
 * order. All stages report into one 0–100 progress scale, and the temp directory is deleted in
 * finally whether the run succeeds, fails or is canceled.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using TorraVan.Client.Core.Logging;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Transfers;

namespace TorraVan.Client.Services.GameLibrary;


public sealed class ChunkedContentUploadService
{
        /// <summary>
        /// Used for archive extraction here and, when no inspector is passed in, shared with the
        /// default inspector.
        /// </summary>
        private readonly SevenZipService _sevenZipService;
        private readonly UploadPackageInspector _packageInspector;
        /// <summary>
        /// 1,048,576 bytes, used as the chunk size, the read buffer and the FileStream buffer. When
        /// each read fills the buffer, a 2.5 MiB file yields chunks at offsets 0, 1048576 and
        /// 2097152, the last one 0.5 MiB long.
        /// </summary>
        private const int ChunkSizeBytes = 1024 * 1024;
        private const string ChunkCompression = "gzip";
        /// <summary>
        /// Progress bands on the shared 0–100 scale: extraction 0–24, manifest 25–68, server check
        /// 72, manifest upload 76, chunk upload 77–100. Values 69–71 and 73–75 are never reported.
        /// </summary>
        private const int ExtractPhaseStart = 0;
        private const int ExtractPhaseEnd = 24;
        private const int ManifestPhaseStart = 25;
        private const int ManifestPhaseEnd = 68;
        private const int PreparePhasePercent = 72;
        private const int ManifestUploadPhasePercent = 76;
        private const int ChunkUploadPhaseStart = 77;
        private const int ChunkUploadPhaseEnd = 100;
        private static readonly JsonSerializerOptions ManifestJsonOptions = new()
        {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
    
    public ChunkedContentUploadService(SevenZipService? sevenZipService = null, UploadPackageInspector? packageInspector = null)
    {
        _sevenZipService = sevenZipService ?? new SevenZipService();
        // When both arguments are null, the inspector is built on the same SevenZipService
        // instance this class uses.
        _packageInspector = packageInspector ?? new UploadPackageInspector(_sevenZipService);
    }

    
    /// <summary>
    /// Returns the manifest JSON exactly as hashed and, if the server asked for it, uploaded. The
    /// steps must run in this order because the chunk upload needs both the server's missing list
    /// and the descriptor map built with the manifest.
    /// </summary>
    public async Task<string> UploadPackageContentAsync(
        ApiClient apiClient,
        string archivePath,
        Action<int, string>? progress = null,
        TaskExecutionController? executionController = null,
        ClientLogService? logService = null,
        CancellationToken cancellationToken = default)
    {
        // Inspection runs before the try block, so a failure here is not logged by this method and
        // no temp directory has been created yet.
        var report = await Task.Run(() => _packageInspector.InspectUploadPackage(archivePath), cancellationToken).ConfigureAwait(false);
        // A new GUID per call keeps concurrent or leftover uploads from sharing a temp directory.
        var tempRoot = Path.Combine(Path.GetTempPath(), $"torravan-chunk-upload-{Guid.NewGuid():N}");
        var extracted = Path.Combine(tempRoot, "extract");
        Directory.CreateDirectory(extracted);

        try
        {
            logService?.Info("upload.chunked.prepare.begin", "开始准备上传文件清单和内容块。", new Dictionary<string, object?>
            {
                ["archive_path"] = archivePath,
                ["root_directory"] = report.RootDirectory,
                ["temp_root"] = tempRoot,
            });
            progress?.Invoke(ExtractPhaseStart, "正在解压压缩包以生成块清单…");
            _sevenZipService.ExtractArchive(archivePath, extracted, (percent, detail) =>
            {
                // Maps the extractor's 0–100 into 0–24; for example, 50 becomes 0 + round(24 ×
                // 0.5) = 12.
                var mapped = MapPercent(percent, ExtractPhaseStart, ExtractPhaseEnd);
                progress?.Invoke(mapped, string.IsNullOrWhiteSpace(detail) ? "正在解压压缩包…" : detail);
            });

            // Only the root directory named by the inspection report is manifested and uploaded;
            // anything else extracted beside it is ignored.
            var extractedRoot = Path.Combine(extracted, report.RootDirectory);
            if (!Directory.Exists(extractedRoot))
            {
                throw new InvalidOperationException("上传内容块失败，未找到解压后的游戏根目录。");
            }

            logService?.Info("upload.chunked.extract.done", "压缩包已解压，开始生成块清单。", new Dictionary<string, object?>
            {
                ["archive_path"] = archivePath,
                ["extracted_root"] = extractedRoot,
                ["root_directory"] = report.RootDirectory,
            });
            var preparedManifest = await BuildChunkedManifestAsync(extractedRoot, report.RootDirectory, progress, executionController, cancellationToken).ConfigureAwait(false);
            // The manifest includes a GeneratedAt timestamp, so identical content serialized on
            // two runs produces different manifest hashes.
            var manifestJson = JsonSerializer.Serialize(preparedManifest.Manifest, ManifestJsonOptions);
            var manifestSha256 = ComputeSha256Hex(Encoding.UTF8.GetBytes(manifestJson));
            var managedFileCount = preparedManifest.Manifest.Files.Count;
            // Counts every chunk reference, including repeats, while uniqueChunkCount counts
            // distinct raw hashes. Two identical 1 MiB files give 2 and 1.
            var totalChunkCount = preparedManifest.Manifest.Files.Sum(item => item.Chunks.Count);
            var uniqueChunkCount = preparedManifest.UniqueChunkDescriptors.Count;
            logService?.Info("upload.chunked.manifest.built", "块清单已生成。", new Dictionary<string, object?>
            {
                ["archive_path"] = archivePath,
                ["manifest_sha256"] = manifestSha256,
                ["managed_file_count"] = managedFileCount,
                ["file_chunk_count"] = totalChunkCount,
                ["unique_chunk_count"] = uniqueChunkCount,
                ["root_directory"] = preparedManifest.Manifest.RootDirectory,
            });

            progress?.Invoke(PreparePhasePercent, "正在向服务器查询缺失内容块…");
            var prepareResponse = await apiClient.PrepareContentChunksAsync(preparedManifest.UniqueChunkDescriptors, manifestSha256, cancellationToken).ConfigureAwait(false);
            // Used only for logging; it counts non-blank entries before trimming and case folding,
            // so it can exceed the size of the deduplicated set built below.
            var missingChunkCount = prepareResponse.MissingChunks.Count(item => !string.IsNullOrWhiteSpace(item));
            logService?.Info("upload.chunked.prepare.response", "服务器已返回文件清单和内容块预检查结果。", new Dictionary<string, object?>
            {
                ["archive_path"] = archivePath,
                ["manifest_sha256"] = manifestSha256,
                ["manifest_upload_required"] = prepareResponse.ManifestUploadRequired,
                ["missing_chunk_count"] = missingChunkCount,
                ["unique_chunk_count"] = uniqueChunkCount,
            });

            if (prepareResponse.ManifestUploadRequired)
            {
                progress?.Invoke(ManifestUploadPhasePercent, "正在上传文件清单…");
                await apiClient.UploadContentManifestAsync(manifestSha256, manifestJson, cancellationToken).ConfigureAwait(false);
                logService?.Info("upload.chunked.manifest.uploaded", "文件清单上传完成。", new Dictionary<string, object?>
                {
                    ["archive_path"] = archivePath,
                    ["manifest_sha256"] = manifestSha256,
                });
            }
            else
            {
                progress?.Invoke(ManifestUploadPhasePercent, "文件清单已存在，跳过上传。");
                logService?.Info("upload.chunked.manifest.reused", "文件清单已存在，跳过上传。", new Dictionary<string, object?>
                {
                    ["archive_path"] = archivePath,
                    ["manifest_sha256"] = manifestSha256,
                });
            }

            // Local hashes are lowercase hex, so server entries are trimmed and lowercased before
            // ordinal matching. The set also drops duplicates and is consumed by
            // UploadMissingChunksAsync as chunks are sent.
            var missingChunks = prepareResponse.MissingChunks
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim().ToLowerInvariant())
                .ToHashSet(StringComparer.Ordinal);
            // An empty missing list still returns the manifest JSON; the temp directory is removed
            // by the finally block.
            if (missingChunks.Count == 0)
            {
                progress?.Invoke(ChunkUploadPhaseEnd, "内容块已全部存在，跳过块上传。");
                logService?.Info("upload.chunked.complete", "文件清单和内容块处理完成，无需上传新的内容块。", new Dictionary<string, object?>
                {
                    ["archive_path"] = archivePath,
                    ["manifest_sha256"] = manifestSha256,
                    ["managed_file_count"] = managedFileCount,
                    ["file_chunk_count"] = totalChunkCount,
                    ["unique_chunk_count"] = uniqueChunkCount,
                    ["uploaded_chunk_count"] = 0,
                });
                return manifestJson;
            }

            logService?.Info("upload.chunked.chunks.upload.begin", "开始上传缺失内容块。", new Dictionary<string, object?>
            {
                ["archive_path"] = archivePath,
                ["manifest_sha256"] = manifestSha256,
                ["missing_chunk_count"] = missingChunks.Count,
            });
            // Captured before the upload because UploadMissingChunksAsync removes each hash from
            // the set, leaving it empty on success.
            var uploadChunkCount = missingChunks.Count;
            await UploadMissingChunksAsync(apiClient, extractedRoot, missingChunks, preparedManifest.DescriptorMap, progress, executionController, cancellationToken).ConfigureAwait(false);
            logService?.Info("upload.chunked.chunks.upload.done", "缺失内容块上传完成。", new Dictionary<string, object?>
            {
                ["archive_path"] = archivePath,
                ["manifest_sha256"] = manifestSha256,
                ["uploaded_chunk_count"] = uploadChunkCount,
            });
            progress?.Invoke(ChunkUploadPhaseEnd, "文件清单和内容块已上传。");
            logService?.Info("upload.chunked.complete", "文件清单和内容块上传完成。", new Dictionary<string, object?>
            {
                ["archive_path"] = archivePath,
                ["manifest_sha256"] = manifestSha256,
                ["managed_file_count"] = managedFileCount,
                ["file_chunk_count"] = totalChunkCount,
                ["unique_chunk_count"] = uniqueChunkCount,
                ["uploaded_chunk_count"] = uploadChunkCount,
            });
            return manifestJson;
        }
        catch (OperationCanceledException)
        {
            logService?.Warning("upload.chunked.canceled", "文件清单和内容块上传已取消。", new Dictionary<string, object?>
            {
                ["archive_path"] = archivePath,
                ["temp_root"] = tempRoot,
            });
            throw;
        }
        catch (Exception exception)
        {
            logService?.Error("upload.chunked.failed", "文件清单和内容块上传失败。", new Dictionary<string, object?>
            {
                ["archive_path"] = archivePath,
                ["temp_root"] = tempRoot,
                ["root_directory"] = report.RootDirectory,
            }, exception);
            throw;
        }
        finally
        {
            TryDeleteDirectory(tempRoot);
        }
    }

        /// <summary>
        /// Files and directories are sorted case-insensitively so the manifest order does not
        /// depend on enumeration order. Relative paths use backslash separators, and the directory
        /// list includes empty directories, which have no file entries.
        /// </summary>
        private static async Task<PreparedManifest> BuildChunkedManifestAsync(
            string extractedRoot,
            string rootDirectory,
            Action<int, string>? progress,
            TaskExecutionController? executionController,
            CancellationToken cancellationToken)
        {
            var files = Directory.EnumerateFiles(extractedRoot, "*", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var directories = Directory.EnumerateDirectories(extractedRoot, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(extractedRoot, path).Replace('/', '\\'))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The total is taken from file sizes before reading and only scales progress; it does
            // not limit how many bytes are read.
            var totalBytes = files.Select(path => new FileInfo(path)).Sum(file => file.Exists ? file.Length : 0L);
            var processedBytes = 0L;
            var manifest = new PackageManifest
            {
                ManifestFormatVersion = 2,
                RootDirectory = rootDirectory,
                GeneratedAt = DateTimeOffset.UtcNow.ToString("O"),
                Directories = directories,
                Chunking = new PackageManifestChunkingInfo
                {
                    Mode = "fixed",
                    ChunkSize = ChunkSizeBytes,
                    Compression = ChunkCompression,
                },
            };
            var uniqueDescriptors = new Dictionary<string, ChunkContentDescriptor>(StringComparer.Ordinal);

            // With no files, progress jumps straight to 68 and the manifest has no chunks.
            if (files.Count == 0)
            {
                progress?.Invoke(ManifestPhaseEnd, "文件清单已生成。");
                return new PreparedManifest(manifest, new List<ChunkContentDescriptor>(), uniqueDescriptors);
            }

            for (var fileIndex = 0; fileIndex < files.Count; fileIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (executionController is not null)
                {
                    await executionController.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                }
                var filePath = files[fileIndex];
                var relativePath = Path.GetRelativePath(extractedRoot, filePath).Replace('/', '\\');
                // Each chunk read adds to processedBytes and maps it into 25–68. With 10 MiB in
                // total and 5 MiB processed, this gives 25 + round(43 × 0.5) = 47; Math.Round
                // rounds 21.5 to the even 22.
                var entry = await BuildManifestEntryAsync(filePath, relativePath, uniqueDescriptors, bytesProcessed =>
                {
                    processedBytes += bytesProcessed;
                    var mapped = totalBytes > 0 ? MapRatio(processedBytes, totalBytes, ManifestPhaseStart, ManifestPhaseEnd) : ManifestPhaseEnd;
                    progress?.Invoke(mapped, $"正在生成块清单：{fileIndex + 1}/{files.Count} {relativePath}");
                }, executionController, cancellationToken).ConfigureAwait(false);
                manifest.Files.Add(entry);
            }

            progress?.Invoke(ManifestPhaseEnd, "块清单已生成。");
            return new PreparedManifest(manifest, uniqueDescriptors.Values.ToList(), uniqueDescriptors);
        }

        /// <summary>
        /// Streams one file, feeding each block into a whole-file SHA-256 and also hashing,
        /// compressing and describing it as a chunk. New raw hashes are added to the dictionary
        /// shared across all files, which deduplicates identical chunks between and within files.
        /// </summary>
        private static async Task<PackageManifestEntry> BuildManifestEntryAsync(
            string filePath,
            string relativePath,
            Dictionary<string, ChunkContentDescriptor> uniqueDescriptors,
            Action<int> onChunkRead,
            TaskExecutionController? executionController,
            CancellationToken cancellationToken)
        {
            var entry = new PackageManifestEntry
            {
                Path = relativePath,
            };
            using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSizeBytes, useAsync: true);
            var buffer = new byte[ChunkSizeBytes];
            var offset = 0L;
            while (true)
            {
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
                fileHash.AppendData(buffer, 0, read);
                entry.Size += read;
                onChunkRead(read);
                // Copied because the buffer is overwritten by the next read.
                var rawChunk = buffer.AsSpan(0, read).ToArray();
                var rawSha256 = ComputeSha256Hex(rawChunk);
                var compressed = CompressChunk(rawChunk);
                var descriptor = new ChunkContentDescriptor
                {
                    RawSha256 = rawSha256,
                    RawSize = read,
                    Compression = ChunkCompression,
                    CompressedSha256 = ComputeSha256Hex(compressed),
                    CompressedSize = compressed.Length,
                };
                // A repeated raw hash must carry the same compressed metadata, since the server
                // receives only one descriptor per hash.
                if (uniqueDescriptors.TryGetValue(descriptor.RawSha256, out var existing))
                {
                    EnsureDescriptorMatches(existing, descriptor);
                }
                else
                {
                    uniqueDescriptors[descriptor.RawSha256] = descriptor;
                }

                // The file's chunk list refers to content by raw hash only; size and compression
                // details live in the shared descriptor.
                entry.Chunks.Add(new PackageManifestFileChunk
                {
                    Offset = offset,
                    RawSha256 = descriptor.RawSha256,
                    RawSize = descriptor.RawSize,
                });
                offset += read;
            }

            // An empty file leaves the loop at once, giving Size 0, no chunks and the SHA-256 of
            // empty input.
            entry.Sha256 = Convert.ToHexString(fileHash.GetHashAndReset()).ToLowerInvariant();
            return entry;
        }

        /// <summary>
        /// Re-reads the files in the same order with the same buffer size and rehashes each block.
        /// Only blocks whose hash is still in the missing set are sent, so each hash is uploaded at
        /// most once. This relies on the second pass producing the same chunk boundaries as the
        /// manifest pass.
        /// </summary>
        private static async Task UploadMissingChunksAsync(
            ApiClient apiClient,
            string extractedRoot,
            HashSet<string> missingChunks,
            IReadOnlyDictionary<string, ChunkContentDescriptor> descriptorMap,
            Action<int, string>? progress,
            TaskExecutionController? executionController,
            CancellationToken cancellationToken)
        {
            var files = Directory.EnumerateFiles(extractedRoot, "*", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var uploaded = 0;
            var total = missingChunks.Count;
            var uploadedCompressedBytes = 0L;
            // Summed before any hash is removed from the set. Server-reported hashes that have no
            // local descriptor add nothing to the total.
            var totalCompressedBytes = descriptorMap.Values.Where(item => missingChunks.Contains(item.RawSha256)).Sum(item => item.CompressedSize);
            foreach (var filePath in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (executionController is not null)
                {
                    await executionController.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                }
                var relativePath = Path.GetRelativePath(extractedRoot, filePath).Replace('/', '\\');
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSizeBytes, useAsync: true);
                var buffer = new byte[ChunkSizeBytes];
                while (true)
                {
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
                    var rawChunk = buffer.AsSpan(0, read).ToArray();
                    var rawSha256 = ComputeSha256Hex(rawChunk);
                    // Remove both tests and consumes the hash, so later copies of the same block
                    // are skipped.
                    if (!missingChunks.Remove(rawSha256))
                    {
                        continue;
                    }

                    if (!descriptorMap.TryGetValue(rawSha256, out var descriptor))
                    {
                        throw new InvalidOperationException($"缺少内容块描述信息：{rawSha256}");
                    }

                    // Compressed bytes are not kept from the manifest pass, so the block is
                    // compressed again here. The descriptor sent with it carries the hash and size
                    // recorded during that pass.
                    var compressed = CompressChunk(rawChunk);
                    await apiClient.UploadContentChunkAsync(descriptor, compressed, cancellationToken).ConfigureAwait(false);
                    uploaded++;
                    uploadedCompressedBytes += descriptor.CompressedSize;
                    // Progress follows compressed bytes rather than chunk count. With 4 MB to send
                    // and 1 MB sent, the value is 77 + round(23 × 0.25) = 83.
                    var mapped = totalCompressedBytes > 0 ? MapRatio(uploadedCompressedBytes, totalCompressedBytes, ChunkUploadPhaseStart, ChunkUploadPhaseEnd) : ChunkUploadPhaseEnd;
                    progress?.Invoke(mapped, $"正在上传内容块：{uploaded}/{total} {relativePath}");
                }
            }

            // Any hash the server requested that no local block produced is still in the set at
            // this point and fails the upload.
            if (missingChunks.Count > 0)
            {
                throw new InvalidOperationException($"仍有 {missingChunks.Count} 个缺失内容块未能上传。");
            }
        }

        /// <summary>
        /// The GZipStream must be disposed before ToArray so its final block and footer are
        /// written. leaveOpen keeps the MemoryStream usable after that disposal.
        /// </summary>
        private static byte[] CompressChunk(byte[] rawChunk)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
            {
                gzip.Write(rawChunk, 0, rawChunk.Length);
            }

            return output.ToArray();
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, the format used for every chunk, file and manifest
        /// hash in this class.
        /// </summary>
        private static string ComputeSha256Hex(byte[] data)
            => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        /// <summary>
        /// Inputs are clamped first, so with the 0–24 band, 150 maps to 24 and −5 maps to 0.
        /// </summary>
        private static int MapPercent(int sourcePercent, int targetStart, int targetEnd)
        {
            var clamped = Math.Clamp(sourcePercent, 0, 100);
            return targetStart + (int)Math.Round((targetEnd - targetStart) * (clamped / 100d));
        }

        /// <summary>
        /// A zero or negative total returns the band end, so an empty workload shows as finished
        /// instead of dividing by zero.
        /// </summary>
        private static int MapRatio(long current, long total, int targetStart, int targetEnd)
        {
            if (total <= 0)
            {
                return targetEnd;
            }

            var ratio = Math.Clamp(current / (double)total, 0d, 1d);
            return targetStart + (int)Math.Round((targetEnd - targetStart) * ratio);
        }

        /// <summary>
        /// RawSha256 is not compared because it is the dictionary key that brought the two
        /// descriptors together.
        /// </summary>
        private static void EnsureDescriptorMatches(ChunkContentDescriptor existing, ChunkContentDescriptor current)
        {
            if (existing.RawSize != current.RawSize
                || !string.Equals(existing.Compression, current.Compression, StringComparison.Ordinal)
                || !string.Equals(existing.CompressedSha256, current.CompressedSha256, StringComparison.Ordinal)
                || existing.CompressedSize != current.CompressedSize)
            {
                throw new InvalidOperationException($"相同原始块哈希对应了不一致的压缩块元数据：{current.RawSha256}");
            }
        }

        /// <summary>
        /// Cleanup errors are swallowed so they cannot replace the result or the exception of the
        /// upload; the directory may then remain under the temp path.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch
            {
                // Ignore temp cleanup failures.
            }
        }

        /// <summary>
        /// UniqueChunkDescriptors is sent to the server's prepare call. DescriptorMap holds the
        /// same descriptors keyed by raw hash for lookup during chunk upload.
        /// </summary>
        private sealed record PreparedManifest(
            PackageManifest Manifest,
            List<ChunkContentDescriptor> UniqueChunkDescriptors,
            IReadOnlyDictionary<string, ChunkContentDescriptor> DescriptorMap);
}
