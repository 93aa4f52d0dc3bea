// Stand-in of the TorraVan platform server: cloud saves, play sessions and stats, client-log
// uploads, platform-client update info and download, realtime pending events and acks.
using System.Text.Json.Nodes;

namespace PlatformServer;

static class UserDataRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.On("GET", "/cloud-saves/mine", (c, b) =>
        {
            var user = Api.Need(c);
            return Api.Ok(St.S.CloudSaves.Where(s => s.UserId == user.Id).OrderByDescending(s => s.UpdatedAt).Select(SaveView).ToList());
        });

        api.On("GET", "/cloud-saves/games/{gameId:int}", (c, b) => Api.Ok(SaveView(FindSave(Api.Need(c), Api.Id(c, "gameId")))));

        api.MapPut("/cloud-saves/games/{gameId:int}", async (HttpContext c, int gameId) =>
        {
            var user = St.Locked(() => St.GameOr404(gameId) is { } ? Api.Need(c) : null!);
            if (!c.Request.HasFormContentType)
                throw new ApiError(422, "云存档需要以 multipart/form-data 上传。");

            var form = await c.Request.ReadFormAsync(c.RequestAborted);
            var archive = form.Files.GetFile("archive") ?? throw new ApiError(422, "缺少存档文件 archive。");
            var hash = form["save_content_hash"].ToString().Trim();
            if (hash.Length == 0)
                throw new ApiError(422, "save_content_hash 不能为空。");

            int? releaseId = int.TryParse(form["installed_release_id"], out var rid) ? rid : null;
            var file = $"{user.Id}-{gameId}.bin";
            var temp = St.Blob("saves", file + ".tmp");
            await using (var output = File.Create(temp))
            {
                await archive.CopyToAsync(output, c.RequestAborted);
            }

            var sha = St.Sha256File(temp);
            File.Move(temp, St.Blob("saves", file), true);
            lock (St.Gate)
            {
                var now = DateTimeOffset.UtcNow;
                var save = St.S.CloudSaves.FirstOrDefault(s => s.UserId == user.Id && s.GameId == gameId);
                var replaced = save is not null;
                if (save is null)
                {
                    save = new CloudSave { Id = St.Next("cloud_save"), UserId = user.Id, GameId = gameId, CreatedAt = now };
                    St.S.CloudSaves.Add(save);
                }

                save.InstalledReleaseId = releaseId;
                save.SaveContentHash = hash;
                save.ArchiveFormat = Path.GetExtension(archive.FileName).Equals(".zip", StringComparison.OrdinalIgnoreCase) ? "zip" : "7z";
                save.ArchiveSizeBytes = archive.Length;
                save.ArchiveSha256 = sha;
                save.File = file;
                save.UpdatedAt = now;
                St.Save();
                return Api.Ok(new { cloud_save = SaveView(save), replaced_existing = replaced });
            }
        });

        api.On("GET", "/cloud-saves/games/{gameId:int}/download", (c, b) =>
        {
            var save = FindSave(Api.Need(c), Api.Id(c, "gameId"));
            c.Request.Headers.Remove("Range");
            return Api.FileResult(c, St.Blob("saves", save.File), $"cloud-save.{save.ArchiveFormat}");
        });

        api.On("DELETE", "/cloud-saves/games/{gameId:int}", (c, b) =>
        {
            var gameId = Api.Id(c, "gameId");
            var save = FindSave(Api.Need(c), gameId);
            File.Delete(St.Blob("saves", save.File));
            St.S.CloudSaves.Remove(save);
            St.Save();
            return Api.Msg("云存档已删除。");
        });

        api.On("POST", "/play-sessions/games/{gameId:int}/start", (c, b) =>
        {
            var gameId = Api.Id(c, "gameId");
            var user = Api.Need(c);
            St.GameOr404(gameId);
            var now = DateTimeOffset.UtcNow;
            foreach (var stale in St.S.PlaySessions.Where(p => p.UserId == user.Id && p.GameId == gameId && p.Status == "active"))
                Finish(stale, stale.LastHeartbeatAt ?? stale.StartedAt, "superseded", null, null);

            var session = new PlaySession
            {
                Id = St.Next("play_session"), UserId = user.Id, GameId = gameId, ReleaseId = Api.Int(b, "release_id"),
                LaunchedExecutable = Api.Str(b, "launched_executable"), RootProcessId = Api.Int(b, "root_process_id"),
                TrackingMode = Api.Text(b, "tracking_mode"), StartedAtClient = Api.Text(b, "started_at_client"), StartedAt = now, LastHeartbeatAt = now
            };
            St.S.PlaySessions.Add(session);
            St.Save();
            return Api.Ok(PlayView(session));
        });

        api.On("POST", "/play-sessions/{sessionId:int}/heartbeat", (c, b) =>
        {
            var sessionId = Api.Id(c, "sessionId");
            var session = OwnPlaySession(c, sessionId);
            session.LastHeartbeatAtClient = Api.Str(b, "last_heartbeat_at_client");
            session.LastHeartbeatAt = DateTimeOffset.UtcNow;
            session.DurationSeconds = (long)(session.LastHeartbeatAt.Value - session.StartedAt).TotalSeconds;
            St.Save();
            return Api.Ok(PlayView(session));
        });

        api.On("POST", "/play-sessions/{sessionId:int}/finish", (c, b) =>
        {
            var sessionId = Api.Id(c, "sessionId");
            var session = OwnPlaySession(c, sessionId);
            Finish(session, DateTimeOffset.UtcNow, Api.Str(b, "exit_reason"), Api.Int(b, "exit_code"), Api.Str(b, "ended_at_client"));
            St.Save();
            return Api.Ok(PlayView(session));
        });

        api.On("GET", "/play-sessions/games/{gameId:int}/stats/me", (c, b) =>
        {
            var gameId = Api.Id(c, "gameId");
            var user = Api.Need(c);
            var sessions = St.S.PlaySessions.Where(p => p.UserId == user.Id && p.GameId == gameId).ToList();
            return Api.Ok(new
            {
                game_id = gameId, user_id = user.Id, session_count = sessions.Count, total_play_seconds = sessions.Sum(p => p.DurationSeconds),
                last_played_at = Api.T(sessions.Select(p => (DateTimeOffset?)(p.EndedAt ?? p.LastHeartbeatAt ?? p.StartedAt)).Max()),
                last_session_ended_at = Api.T(sessions.Max(p => p.EndedAt))
            });
        });

        api.On("POST", "/client-logs", (c, b) =>
        {
            var logs = Api.Get(b, "logs") as JsonArray ?? throw new ApiError(422, "logs 必须是数组。");
            if (logs.Count == 0)
                throw new ApiError(422, "logs 不能为空。");

            string Level(JsonNode? entry) => (entry is JsonObject o ? Api.Text(o, "level") : string.Empty).ToLowerInvariant();
            var user = Api.OptionalUser(c);
            var errors = logs.Count(e => Level(e) is "error" or "fatal" or "critical");
            var batch = new LogBatch
            {
                Id = St.Next("log_batch"), SessionId = Api.Text(b, "session_id"), UserId = user?.Id, UsernameSnapshot = user?.Username,
                SourceIp = c.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                ClientVersion = Api.Text(b, "client_version"),
                EntryCount = logs.Count, WarningCount = logs.Count(e => Level(e) is "warning" or "warn"), ErrorCount = errors,
                StartupStatus = errors > 0 ? "error" : "ok", CreatedAt = DateTimeOffset.UtcNow
            };
            File.WriteAllText(St.Blob("logs", $"{batch.Id}.json"), logs.ToJsonString());
            St.S.LogBatches.Add(batch);
            St.Save();
            return Api.Ok(new { batch_id = batch.Id, entry_count = batch.EntryCount });
        });

        api.On("GET", "/platform-client/latest", (c, b) =>
        {
            var r = LatestPlatform();
            return Api.Ok(new
            {
                id = r.Id, version = r.Version, package_size_bytes = r.PackageSizeBytes, package_sha256 = r.PackageSha256,
                installer_size_bytes = r.InstallerSizeBytes, installer_sha256 = r.InstallerSha256,
                created_at = Api.T(r.CreatedAt)
            });
        });

        api.On("GET", "/platform-client/download", (c, b) =>
        {
            var release = LatestPlatform();
            return Api.FileResult(c, St.Blob("platform", release.PackageFile), $"platform-client-{release.Version}.7z");
        });

        api.On("GET", "/realtime/pending", (c, b) =>
        {
            var user = Api.Need(c);
            var events = St.S.Events.Where(e => e.UserId == user.Id).OrderBy(e => e.CreatedAt).Select(Api.EventView).ToList();
            return Api.Ok(new { events, count = events.Count });
        });

        api.On("POST", "/realtime/ack", (c, b) =>
        {
            var ids = (Api.Get(b, "message_ids") as JsonArray ?? new JsonArray())
                .Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : string.Empty)
                .Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            var user = Api.Need(c);
            var removed = St.S.Events.RemoveAll(e => e.UserId == user.Id && ids.Contains(e.MessageId));
            if (removed > 0)
                St.Save();

            return Api.Ok(new { acknowledged = removed, message_ids = ids });
        });
    }

    static CloudSave FindSave(User user, int gameId)
        => St.S.CloudSaves.FirstOrDefault(s => s.UserId == user.Id && s.GameId == gameId) ?? throw new ApiError(404, "该游戏还没有云存档。");

    static object SaveView(CloudSave s) => new
    {
        id = s.Id, game_id = s.GameId, user_id = s.UserId, game_title = St.S.Games.FirstOrDefault(g => g.Id == s.GameId)?.Title,
        installed_release_id = s.InstalledReleaseId, save_content_hash = s.SaveContentHash, archive_format = s.ArchiveFormat,
        archive_size_bytes = s.ArchiveSizeBytes, archive_sha256 = s.ArchiveSha256, created_at = Api.T(s.CreatedAt), updated_at = Api.T(s.UpdatedAt)
    };

    static PlaySession OwnPlaySession(HttpContext c, int sessionId)
    {
        var user = Api.Need(c);
        var session = St.S.PlaySessions.FirstOrDefault(p => p.Id == sessionId && p.UserId == user.Id) ?? throw new ApiError(404, "游玩会话不存在。");
        return session.Status == "active" ? session : throw new ApiError(409, "游玩会话已结束。");
    }

    static void Finish(PlaySession session, DateTimeOffset endedAt, string? reason, int? exitCode, string? endedAtClient)
    {
        (session.Status, session.EndedAt, session.ExitReason, session.ExitCode, session.EndedAtClient) = ("finished", endedAt, reason, exitCode, endedAtClient);
        session.DurationSeconds = Math.Max(0, (long)(endedAt - session.StartedAt).TotalSeconds);
    }

    static object PlayView(PlaySession p) => new
    {
        id = p.Id, game_id = p.GameId, user_id = p.UserId, release_id = p.ReleaseId, launched_executable = p.LaunchedExecutable,
        root_process_id = p.RootProcessId, tracking_mode = p.TrackingMode, status = p.Status, started_at_client = p.StartedAtClient,
        last_heartbeat_at_client = p.LastHeartbeatAtClient, ended_at_client = p.EndedAtClient, exit_reason = p.ExitReason,
        exit_code = p.ExitCode, started_at = Api.T(p.StartedAt), last_heartbeat_at = Api.T(p.LastHeartbeatAt), ended_at = Api.T(p.EndedAt),
        duration_seconds = p.DurationSeconds
    };

    static PlatformRelease LatestPlatform()
        => St.S.PlatformReleases.OrderByDescending(r => Version.TryParse(r.Version, out var v) ? v : new Version()).ThenByDescending(r => r.Id).FirstOrDefault()
            ?? throw new ApiError(404, "暂无平台客户端版本。");
}
