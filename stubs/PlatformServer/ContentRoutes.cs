// Stand-in of the TorraVan platform server: chunked content (chunks + manifests), game submissions
// and new versions, upload sessions for platform-client releases, and upload-task listing.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PlatformServer;

static class ContentRoutes
{
    const int DefaultChunkSize = 1024 * 1024;
    static readonly Regex FourPartVersion = new(@"^[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}$");

    public static void Map(RouteGroupBuilder api)
    {
        api.On("POST", "/games/content-chunks/prepare", (c, b) =>
        {
            Api.Uploader(c);
            var missing = new List<string>();
            foreach (var item in Api.Get(b, "chunks") as JsonArray ?? new JsonArray())
            {
                var raw = (item is JsonObject o ? Api.Text(o, "raw_sha256") : string.Empty).ToLowerInvariant();
                if (!St.IsSha(raw))
                    throw new ApiError(422, "chunks 中的 raw_sha256 必须是 64 位十六进制字符串。");

                if (!St.S.Chunks.ContainsKey(raw) && !missing.Contains(raw))
                    missing.Add(raw);
            }

            var manifest = Api.Text(b, "manifest_sha256").ToLowerInvariant();
            return Api.Ok(new
            {
                missing_chunks = missing,
                manifest_upload_required = manifest.Length > 0 && !St.S.Manifests.Contains(manifest),
                manifest_sha256 = manifest.Length > 0 ? manifest : null
            });
        });

        api.MapPut("/games/content-chunks/{rawSha256}", async (HttpContext c, string rawSha256) =>
        {
            var raw = rawSha256.ToLowerInvariant();
            St.Locked(() => Api.Uploader(c));
            if (!St.IsSha(raw))
                throw new ApiError(422, "分块摘要格式不正确。");

            var body = await ReadAll(c, 64L * 1024 * 1024);
            var h = c.Request.Headers;
            var compression = h["X-Compression"].ToString().Trim().ToLowerInvariant();
            if (compression != "gzip")
                throw new ApiError(400, "只支持 gzip 压缩的分块。");

            if (!long.TryParse(h["X-Compressed-Size"], out var compressedSize) || compressedSize != body.Length)
                throw new ApiError(400, "X-Compressed-Size 与实际收到的字节数不一致。");

            var compressedSha = St.Sha256Hex(body);
            if (!string.Equals(h["X-Compressed-Sha256"].ToString().Trim(), compressedSha, StringComparison.OrdinalIgnoreCase))
                throw new ApiError(400, "X-Compressed-Sha256 校验失败。");

            byte[] rawBytes;
            try
            {
                using var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress);
                using var output = new MemoryStream();
                gzip.CopyTo(output);
                rawBytes = output.ToArray();
            }
            catch (InvalidDataException)
            {
                throw new ApiError(400, "分块不是有效的 gzip 数据。");
            }

            if (!int.TryParse(h["X-Raw-Size"], out var rawSize) || rawSize != rawBytes.Length || St.Sha256Hex(rawBytes) != raw)
                throw new ApiError(400, "解压后的分块大小或摘要与声明不一致。");

            var path = St.ChunkPath(raw);
            if (!File.Exists(path))
            {
                await File.WriteAllBytesAsync(path + ".tmp", body);
                File.Move(path + ".tmp", path, true);
            }

            lock (St.Gate)
            {
                var stored = St.S.Chunks.ContainsKey(raw);
                St.S.Chunks[raw] = new ChunkMeta { RawSize = rawSize, CompressedSha256 = compressedSha, CompressedSize = body.Length };
                St.Save();
                return Api.Ok(new { raw_sha256 = raw, stored = true, already_present = stored });
            }
        });

        api.On("GET", "/games/content-chunks/{rawSha256}", (c, b) =>
        {
            var raw = Api.Route(c, "rawSha256").ToLowerInvariant();
            var meta = St.S.Chunks.GetValueOrDefault(raw) ?? throw new ApiError(404, "分块不存在。");
            Api.BookDownload(Api.Need(c), meta.CompressedSize);
            c.Response.Headers["X-Raw-Size"] = meta.RawSize.ToString();
            c.Response.Headers["X-Compression"] = meta.Compression;
            c.Response.Headers["X-Compressed-Sha256"] = meta.CompressedSha256;
            c.Response.Headers["X-Compressed-Size"] = meta.CompressedSize.ToString();
            c.Request.Headers.Remove("Range");
            return Api.FileResult(c, St.ChunkPath(raw));
        });

        api.On("PUT", "/games/content-manifests/{manifestSha256}", (c, b) =>
        {
            var manifestSha256 = Api.Route(c, "manifestSha256");
            var sha = manifestSha256.ToLowerInvariant();
            var text = Api.Str(b, "manifest_json") ?? throw new ApiError(422, "manifest_json 不能为空。");
            if (St.Sha256Hex(Encoding.UTF8.GetBytes(text)) != sha)
                throw new ApiError(400, "清单内容与摘要不一致。");

            ReadManifestChunks(text);
            Api.Uploader(c);
            File.WriteAllText(St.ManifestPath(sha), text, new UTF8Encoding(false));
            St.S.Manifests.Add(sha);
            St.Save();
            return Api.Ok(new { manifest_sha256 = sha, stored = true });
        });

        api.On("GET", "/games/content-manifests/{manifestSha256}", (c, b) =>
        {
            var sha = Api.Route(c, "manifestSha256").ToLowerInvariant();
            Api.Need(c);
            return St.S.Manifests.Contains(sha) ? Results.Text(File.ReadAllText(St.ManifestPath(sha)), "application/json; charset=utf-8") : throw new ApiError(404, "清单不存在。");
        });

        api.On("POST", "/games/chunked-submissions", (c, b) =>
        {
            var user = Api.Uploader(c);
            var title = Api.Required(b, "title", "游戏名称");
            if (St.S.Games.Any(g => string.Equals(g.Title, title, StringComparison.OrdinalIgnoreCase))
                || St.S.Submissions.Any(s => s.Kind == "new_game" && s.Status == "pending" && string.Equals(s.Title, title, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ApiError(409, "已存在同名游戏或待审核投稿；更新已有游戏请使用“更新游戏”。");
            }

            var submission = NewSubmission(user, b, "new_game");
            submission.Title = title;
            submission.Description = Api.Required(b, "description", "游戏简介");
            submission.Notes = Api.Text(b, "notes");
            submission.ManifestSha256 = CheckedManifest(b);
            Api.CheckUploadLimit(user);
            submission.Id = St.Next("submission");
            St.S.Submissions.Add(submission);
            St.Save();
            return Api.Ok(Api.SubmissionView(submission));
        });

        api.On("POST", "/games/{gameId:int}/chunked-releases", (c, b) =>
        {
            var gameId = Api.Id(c, "gameId");
            var user = Api.Uploader(c);
            var game = OwnedGame(user, gameId);
            var submission = NewSubmission(user, b, "release");
            submission.GameId = game.Id;
            submission.Title = game.Title;
            submission.Description = game.Description;
            submission.Changelog = Api.Str(b, "changelog");
            submission.Notes = submission.Changelog ?? string.Empty;
            submission.CategoryId = game.CategoryId;
            submission.ManifestSha256 = CheckedManifest(b);
            CheckNewVersion(game, submission.Version);
            Api.CheckUploadLimit(user);
            submission.Id = St.Next("submission");
            St.S.Submissions.Add(submission);
            St.Save();
            return Api.Ok(Api.SubmissionView(submission));
        });

        api.On("POST", "/games/upload-sessions", (c, b) =>
        {
            var taskType = Api.Required(b, "task_type", "task_type");
            if (taskType != "platform_client_release")
                throw new ApiError(422, $"未知的上传任务类型：{taskType}");

            var user = Api.Need(c) is { Role: "super_admin" } super ? super : throw new ApiError(403, "只有超级管理员可以发布平台客户端。");
            var size = Api.Long(b, "package_size_bytes") ?? -1;
            var chunkSize = Api.Int(b, "chunk_size_bytes") ?? DefaultChunkSize;
            var total = Api.Int(b, "total_chunks") ?? -1;
            if (size < 0 || chunkSize is < 1024 or > 64 * 1024 * 1024 || total != (int)((size + chunkSize - 1) / chunkSize))
                throw new ApiError(422, "文件大小、分块大小与分块数量不一致。");

            var payload = Api.Get(b, "request_payload") as JsonObject ?? new JsonObject();
            if (!FourPartVersion.IsMatch(Api.Text(payload, "version")) || Api.Text(payload, "package_kind") is not ("update" or "installer"))
            {
                throw new ApiError(422, "平台客户端上传需要四段式版本号和 package_kind（update 或 installer）。");
            }

            var name = Path.GetFileName(Api.Required(b, "package_original_name", "文件名"));
            var now = DateTimeOffset.UtcNow;
            var session = new UploadSession
            {
                Id = Guid.NewGuid().ToString("N"), OwnerUserId = user.Id, TaskType = taskType, OriginalName = name, SizeBytes = size,
                ChunkSize = chunkSize, TotalChunks = total, Payload = payload, CreatedAt = now, ExpiresAt = now.AddDays(1)
            };
            St.S.Sessions.RemoveAll(s => s.ExpiresAt < now && s.Status != "completed" && DeleteSessionFolder(s));
            St.S.Sessions.Add(session);
            St.Save();
            return Api.Ok(new
            {
                session_id = session.Id, chunk_size_bytes = chunkSize, total_chunks = total, received_chunks = Array.Empty<int>(),
                status = session.Status, task_type = taskType, expires_at = Api.T(session.ExpiresAt)
            });
        });

        api.On("GET", "/games/upload-sessions/{sessionId}", (c, b) =>
        {
            var sessionId = Api.Route(c, "sessionId");
            var session = OwnSession(c, sessionId);
            return Api.Ok(new
            {
                session_id = session.Id, received_chunks = session.Received.ToList(), chunk_size_bytes = session.ChunkSize,
                total_chunks = session.TotalChunks, package_size_bytes = session.SizeBytes, status = session.Status,
                task_type = session.TaskType, package_sha256 = session.PackageSha256
            });
        });

        api.MapPut("/games/upload-sessions/{sessionId}/chunks/{index:int}", async (HttpContext c, string sessionId, int index) =>
        {
            long expected;
            lock (St.Gate)
            {
                var session = OwnSession(c, sessionId);
                if (session.Status != "uploading")
                    throw new ApiError(409, "上传会话已完成，不能再接收分块。");

                if (index < 0 || index >= session.TotalChunks)
                    throw new ApiError(400, "分块序号超出范围。");

                expected = index < session.TotalChunks - 1 ? session.ChunkSize : session.SizeBytes - (long)session.ChunkSize * (session.TotalChunks - 1);
            }

            var body = await ReadAll(c, expected);
            if (body.Length != expected)
                throw new ApiError(400, $"分块长度不正确（应为 {expected} 字节，收到 {body.Length} 字节）。");

            if (!string.Equals(c.Request.Headers["X-Chunk-Sha256"].ToString().Trim(), St.Sha256Hex(body), StringComparison.OrdinalIgnoreCase))
                throw new ApiError(400, "分块校验失败（X-Chunk-Sha256 不一致）。");

            var path = St.Blob(Path.Combine("sessions", sessionId), $"{index}.part");
            await File.WriteAllBytesAsync(path, body);
            lock (St.Gate)
            {
                var session = OwnSession(c, sessionId);
                session.Received.Add(index);
                St.Save();
                return Api.Ok(new { session_id = session.Id, chunk_index = index, received = true, received_count = session.Received.Count });
            }
        });

        api.MapPost("/games/upload-sessions/complete-file", (Delegate)CompleteSession);

        api.On("GET", "/games/submissions/mine", (c, b) =>
        {
            var user = Api.Need(c);
            // In the order they were made: a new submission comes last, so rows a client already lists keep their index.
            return Api.Ok(St.S.Submissions.Where(s => s.OwnerUserId == user.Id).OrderBy(s => s.Id).Select(Api.SubmissionView).ToList());
        });

        api.On("GET", "/upload-tasks", (c, b) =>
        {
            var user = Api.Need(c);
            return Api.Ok(St.S.Tasks.Where(t => user.IsAdmin || t.OwnerUserId == user.Id).OrderByDescending(t => t.Id).Select(Api.TaskView).ToList());
        });

        api.On("GET", "/upload-tasks/{taskId:int}", (c, b) =>
        {
            var taskId = Api.Id(c, "taskId");
            var user = Api.Need(c);
            return Api.Ok(Api.TaskView(St.S.Tasks.FirstOrDefault(t => t.Id == taskId && (user.IsAdmin || t.OwnerUserId == user.Id))
                ?? throw new ApiError(404, "上传任务不存在。")));
        });
    }

    /// <summary>Checks every part, assembles the file and hashes it.</summary>
    static async Task<IResult> CompleteSession(HttpContext c)
    {
        var b = await Api.Body(c);
        var sessionId = Api.Required(b, "session_id", "session_id");
        UploadSession session;
        lock (St.Gate)
        {
            session = OwnSession(c, sessionId);
            if (session.Status == "completed")
                return SessionDone(session);

            var missing = Enumerable.Range(0, session.TotalChunks).Count(i => !session.Received.Contains(i));
            if (session.Status != "uploading" || missing > 0)
                throw new ApiError(400, missing > 0 ? $"还有 {missing} 个分块未上传。" : "上传会话正在合并，请稍后。");

            session.Status = "assembling";
        }

        var package = St.Blob(Path.Combine("sessions", session.Id), "package");
        try
        {
            await using (var output = File.Create(package))
            {
                for (var i = 0; i < session.TotalChunks; i++)
                {
                    await using var part = File.OpenRead(St.Blob(Path.Combine("sessions", session.Id), $"{i}.part"));
                    await part.CopyToAsync(output);
                }
            }

            if (new FileInfo(package).Length != session.SizeBytes)
                throw new ApiError(400, "合并后的文件大小与声明不一致。");
        }
        catch
        {
            St.Locked(() => session.Status = "uploading");
            throw;
        }

        var sha = St.Sha256File(package);
        for (var i = 0; i < session.TotalChunks; i++)
            File.Delete(St.Blob(Path.Combine("sessions", session.Id), $"{i}.part"));

        lock (St.Gate)
        {
            session.Status = "completed";
            session.PackageSha256 = sha;
            St.Save();
            return SessionDone(session);
        }
    }

    static IResult SessionDone(UploadSession s) => Api.Ok(new
    {
        session_id = s.Id, status = s.Status, package_sha256 = s.PackageSha256, package_size_bytes = s.SizeBytes, task_id = s.TaskId
    });

    static UploadTask NewTask(int ownerId, string type, string name, long size, List<string> sessions)
    {
        var now = DateTimeOffset.UtcNow;
        var task = new UploadTask
        {
            Id = St.Next("task"), TaskType = type, OwnerUserId = ownerId, PackageOriginalName = name, PackageSizeBytes = size,
            SessionIds = sessions, StatusDetail = "已排队，等待处理。", CreatedAt = now, UpdatedAt = now
        };
        St.S.Tasks.Add(task);
        Api.UpdateTask(task, "pending", task.StatusDetail);
        return task;
    }

    /// <summary>Publishes a platform-client release from two completed upload sessions (update package + installer).</summary>
    public static UploadTask StartPlatformRelease(User admin, string version, string updateId, string installerId)
    {
        if (!FourPartVersion.IsMatch(version))
            throw new ApiError(422, "版本号必须是四段式数字，例如 1.2.0.0。");

        UploadSession Ready(string id, string kind) =>
            St.S.Sessions.FirstOrDefault(s => s.Id == id && s.TaskType == "platform_client_release" && s.Status == "completed" && !s.Consumed
                && Api.Text(s.Payload, "package_kind") == kind) ?? throw new ApiError(400, $"找不到已完成的 {kind} 上传会话：{id}");
        var update = Ready(updateId, "update");
        var installer = Ready(installerId, "installer");
        if (St.S.PlatformReleases.Any(r => r.Version == version))
            throw new ApiError(409, $"平台客户端版本 {version} 已发布。");

        update.Consumed = installer.Consumed = true;
        var task = NewTask(admin.Id, "platform_client_release", update.OriginalName, update.SizeBytes, [update.Id, installer.Id]);
        task.Version = version;
        update.TaskId = installer.TaskId = task.Id;
        St.Save();
        _ = Task.Run(() =>
        {
            lock (St.Gate)
            {
                Api.UpdateTask(task, "running", "正在发布平台客户端。");
                try
                {
                    var id = St.Next("platform_release");
                    var release = new PlatformRelease
                    {
                        Id = id, Version = version, PackageFile = $"{id}-update.bin", PackageSha256 = update.PackageSha256!, PackageSizeBytes = update.SizeBytes,
                        InstallerFile = $"{id}-installer.bin", InstallerSha256 = installer.PackageSha256!, InstallerSizeBytes = installer.SizeBytes,
                        TaskId = task.Id, CreatedAt = DateTimeOffset.UtcNow
                    };
                    File.Move(St.Blob(Path.Combine("sessions", update.Id), "package"), St.Blob("platform", release.PackageFile), true);
                    File.Move(St.Blob(Path.Combine("sessions", installer.Id), "package"), St.Blob("platform", release.InstallerFile), true);
                    DeleteSessionFolder(update);
                    DeleteSessionFolder(installer);
                    St.S.PlatformReleases.Add(release);
                    St.PublishMany(St.S.Users.Select(u => u.Id), "platform_client_release_published", () => new JsonObject
                    {
                        ["release_id"] = release.Id, ["version"] = version, ["package_size_bytes"] = release.PackageSizeBytes
                    });
                    Api.UpdateTask(task, "succeeded", $"平台客户端 {version} 已发布。", null, new JsonObject { ["release_id"] = release.Id, ["version"] = version });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    update.Consumed = installer.Consumed = false;
                    Api.UpdateTask(task, "failed", "发布失败。", ex.Message);
                }
            }
        });
        return task;
    }

    static Submission NewSubmission(User user, JsonObject b, string kind)
    {
        var version = Api.Required(b, "version", "版本号");
        if (!FourPartVersion.IsMatch(version))
            throw new ApiError(422, "版本号必须是四段式数字，例如 1.0.0.0。");

        var now = DateTimeOffset.UtcNow;
        return new Submission
        {
            OwnerUserId = user.Id, Kind = kind, Version = version,
            EntryExecutable = Api.Required(b, "entry_executable", "入口程序"), SavePath = Api.Text(b, "save_path"),
            AllowFileModifications = Api.Bool(b, "allow_file_modifications") ?? false, CreatedAt = now, UpdatedAt = now
        };
    }

    static Game OwnedGame(User user, int gameId)
    {
        var game = St.GameOr404(gameId);
        return user.IsAdmin || game.OwnerUserId == user.Id ? game : throw new ApiError(403, "只有游戏的开发者可以发布新版本。");
    }

    static void CheckNewVersion(Game game, string version)
    {
        if (St.S.Releases.Any(r => r.GameId == game.Id && r.Version == version)
            || St.S.Submissions.Any(s => s.GameId == game.Id && s.Status == "pending" && s.Version == version))
        {
            throw new ApiError(409, $"版本 {version} 已存在或正在审核中。");
        }
    }

    /// <summary>The manifest named by package_manifest_sha256 must be stored and every chunk it lists uploaded. Gate held.</summary>
    static string CheckedManifest(JsonObject b)
    {
        var sha = Api.Required(b, "package_manifest_sha256", "package_manifest_sha256").ToLowerInvariant();
        if (!St.S.Manifests.Contains(sha))
            throw new ApiError(400, "内容清单尚未上传。");

        var missing = ReadManifestChunks(File.ReadAllText(St.ManifestPath(sha))).Count(raw => !St.S.Chunks.ContainsKey(raw));
        return missing == 0 ? sha : throw new ApiError(400, $"还有 {missing} 个内容分块未上传。");
    }

    /// <summary>Raw chunk digests a manifest references.</summary>
    static HashSet<string> ReadManifestChunks(string manifestJson)
    {
        JsonObject manifest;
        try
        {
            manifest = JsonNode.Parse(manifestJson) as JsonObject ?? throw new ApiError(400, "清单必须是 JSON 对象。");
        }
        catch (JsonException)
        {
            throw new ApiError(400, "清单不是有效的 JSON。");
        }

        var result = new HashSet<string>();
        foreach (var file in Api.Get(manifest, "files") as JsonArray ?? new JsonArray())
        {
            foreach (var chunk in (file is JsonObject f ? Api.Get(f, "chunks") as JsonArray : null) ?? new JsonArray())
            {
                var raw = chunk is JsonObject o ? Api.Text(o, "raw_sha256").ToLowerInvariant() : string.Empty;
                result.Add(St.IsSha(raw) ? raw : throw new ApiError(400, "清单中的分块摘要格式不正确。"));
            }
        }

        return result;
    }

    static UploadSession OwnSession(HttpContext c, string sessionId)
    {
        var user = Api.Need(c);
        return St.S.Sessions.FirstOrDefault(s => s.Id == sessionId && (s.OwnerUserId == user.Id || user.Role == "super_admin"))
            ?? throw new ApiError(404, "上传会话不存在或已过期。");
    }

    static bool DeleteSessionFolder(UploadSession session)
    {
        var folder = Path.Combine(St.Dir, "sessions", session.Id);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);

        return true;
    }

    static async Task<byte[]> ReadAll(HttpContext c, long limit)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await c.Request.Body.ReadAsync(chunk)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > limit + 1)
                throw new ApiError(413, "请求体过大。");
        }

        return buffer.ToArray();
    }
}
