// Stand-in of the TorraVan platform server: the admin centre (stats, users, games, categories,
// upload-permission and submission reviews, client-log batches, platform-client releases).
using System.Text.Json.Nodes;

namespace PlatformServer;

static class AdminRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.On("GET", "/admin/stats/summary", (c, b) =>
        {
            Api.Admin(c);
            return Api.Ok(new
            {
                total_users = St.S.Users.Count, total_games = St.S.Games.Count,
                pending_upload_permission_requests = St.S.Permissions.Count(p => p.Status == "pending"),
                pending_submissions = St.S.Submissions.Count(s => s.Status == "pending"),
                total_client_log_batches = St.S.LogBatches.Count
            });
        });

        api.On("GET", "/admin/users", (c, b) =>
        {
            Api.Admin(c);
            return Api.Ok(St.S.Users.OrderBy(u => u.Id).Select(Api.UserView).ToList());
        });

        api.On("PATCH", "/admin/users/{userId:int}", (c, b) =>
        {
            var userId = Api.Id(c, "userId");
            var (admin, user) = Editable(c, userId);
            if (Api.Has(b, "username"))
            {
                var username = Api.Required(b, "username", "用户名");
                if (St.S.Users.Any(u => u.Id != user.Id && string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
                    throw new ApiError(409, "用户名已被占用。");

                user.Username = username;
            }

            user.CanUpload = Api.Bool(b, "canUpload") ?? user.CanUpload;
            if (Api.Int(b, "uploadLimitPerHour") is { } uploads)
                user.UploadLimitPerHour = uploads is >= 1 and <= 9999 ? uploads : throw new ApiError(422, "每小时上传次数需在 1 到 9999 之间。");

            if (Api.Long(b, "downloadLimitBytesPerHour") is { } bytes)
                user.DownloadLimitBytesPerHour = bytes >= 1 ? bytes : throw new ApiError(422, "每小时下载流量至少为 1 字节。");

            user.UpdatedAt = DateTimeOffset.UtcNow;
            St.Save();
            Console.WriteLine($"[platform] {admin.Username} updated user {user.Id}");
            return Api.Ok(Api.UserView(user));
        });

        api.MapPost("/admin/users/{userId:int}/promote", (HttpContext c, int userId) => SetRole(c, userId, "admin"));
        api.MapPost("/admin/users/{userId:int}/demote", (HttpContext c, int userId) => SetRole(c, userId, "user"));

        api.On("POST", "/admin/users/{userId:int}/set-password", (c, b) =>
        {
            var userId = Api.Id(c, "userId");
            var password = AccountRoutes.ValidPassword(Api.Str(b, "new_password") ?? string.Empty);
            var (_, user) = Editable(c, userId);
            AccountRoutes.SetPassword(user, password);
            return Api.Msg($"已重置 {user.Username} 的密码，该用户需重新登录。");
        });

        api.On("DELETE", "/admin/users/{userId:int}", (c, b) =>
        {
            var userId = Api.Id(c, "userId");
            var (admin, user) = Editable(c, userId);
            if (user.Id == admin.Id)
                throw new ApiError(400, "不能删除自己的账号。");

            St.RevokeTokens(user.Id);
            St.S.Users.Remove(user);
            St.S.Follows.RemoveAll(f => f.UserId == user.Id || f.DeveloperUserId == user.Id);
            St.S.Library.RemoveAll(e => e.UserId == user.Id);
            St.S.Permissions.RemoveAll(p => p.UserId == user.Id && p.Status == "pending");
            St.S.Events.RemoveAll(e => e.UserId == user.Id);
            foreach (var save in St.S.CloudSaves.Where(s => s.UserId == user.Id).ToList())
            {
                File.Delete(St.Blob("saves", save.File));
                St.S.CloudSaves.Remove(save);
            }

            St.Save();
            return Api.Msg($"已删除用户 {user.Username}。");
        });

        api.On("GET", "/admin/games", (c, b) =>
        {
            Api.Admin(c);
            return Api.Ok(St.S.Games.OrderByDescending(g => g.UpdatedAt).Select(Api.GameView).ToList());
        });

        api.On("DELETE", "/admin/games/{gameId:int}", (c, b) =>
        {
            var gameId = Api.Id(c, "gameId");
            Api.Admin(c);
            var game = St.GameOr404(gameId);
            St.S.Releases.RemoveAll(r => r.GameId == game.Id);
            St.S.Library.RemoveAll(e => e.GameId == game.Id);
            St.S.Submissions.Where(s => s.GameId == game.Id && s.Status == "pending").ToList().ForEach(s => (s.Status, s.ReviewComment) = ("rejected", "游戏已被删除。"));
            St.S.Games.Remove(game);
            St.Save();
            return Api.Msg($"已删除游戏 {game.Title}。");
        });

        api.On("GET", "/admin/categories", (c, b) =>
        {
            Api.Admin(c);
            return Api.Ok(St.S.Categories.OrderBy(x => x.Id).Select(Api.CategoryView).ToList());
        });

        api.On("POST", "/admin/categories", (c, b) =>
        {
            Api.Admin(c);
            var category = new Category { Id = 0, Name = UniqueName(Api.Required(b, "name", "分类名称"), null), CreatedAt = DateTimeOffset.UtcNow };
            category.Id = St.Next("category");
            St.S.Categories.Add(category);
            St.Save();
            return Api.Ok(Api.CategoryView(category));
        });

        api.On("PATCH", "/admin/categories/{categoryId:int}", (c, b) =>
        {
            var categoryId = Api.Id(c, "categoryId");
            Api.Admin(c);
            var category = St.S.Categories.FirstOrDefault(x => x.Id == categoryId) ?? throw new ApiError(404, "分类不存在。");
            category.Name = UniqueName(Api.Required(b, "name", "分类名称"), category.Id);
            St.Save();
            return Api.Ok(Api.CategoryView(category));
        });

        api.On("DELETE", "/admin/categories/{categoryId:int}", (c, b) =>
        {
            var categoryId = Api.Id(c, "categoryId");
            Api.Admin(c);
            var category = St.S.Categories.FirstOrDefault(x => x.Id == categoryId) ?? throw new ApiError(404, "分类不存在。");
            St.S.Categories.Remove(category);
            var moved = 0;
            foreach (var game in St.S.Games.Where(g => g.CategoryId == categoryId))
            {
                game.CategoryId = null;
                moved++;
            }

            St.Save();
            return Api.Msg(moved == 0 ? $"已删除分类 {category.Name}。" : $"已删除分类 {category.Name}，{moved} 个游戏变为未分类。");
        });

        api.On("GET", "/admin/upload-permissions/pending", (c, b) =>
        {
            Api.Admin(c);
            return Api.Ok(St.S.Permissions.Where(p => p.Status == "pending").OrderBy(p => p.Id).Select(Api.PermissionView).ToList());
        });

        api.On("POST", "/admin/upload-permissions/{requestId:int}/review", (c, b) =>
        {
            var requestId = Api.Id(c, "requestId");
            var admin = Api.Admin(c);
            var request = St.S.Permissions.FirstOrDefault(p => p.Id == requestId) ?? throw new ApiError(404, "申请不存在。");
            if (request.Status != "pending")
                throw new ApiError(409, "该申请已经审核过了。");

            var approve = Api.Bool(b, "approve") ?? throw new ApiError(422, "approve 必须是布尔值。");
            (request.Status, request.ReviewComment, request.ReviewerUserId, request.ReviewedAt) =
                (approve ? "approved" : "rejected", NullIfBlank(Api.Str(b, "review_comment")), admin.Id, DateTimeOffset.UtcNow);
            if (approve && St.FindUser(request.UserId) is { } requester)
            {
                requester.CanUpload = true;
                requester.UpdatedAt = DateTimeOffset.UtcNow;
            }

            St.Publish(request.UserId, "upload_permission_reviewed", new JsonObject
            {
                ["request_id"] = request.Id, ["game_name"] = request.GameName, ["approved"] = approve, ["review_comment"] = request.ReviewComment
            });
            St.Save();
            return Api.Msg(approve ? "已通过上传权限申请。" : "已拒绝上传权限申请。");
        });

        api.On("GET", "/admin/submissions/pending", (c, b) =>
        {
            Api.Admin(c);
            return Api.Ok(St.S.Submissions.Where(s => s.Status == "pending").OrderBy(s => s.Id).Select(Api.SubmissionView).ToList());
        });

        api.On("POST", "/admin/submissions/{submissionId:int}/review", (c, b) =>
        {
            var submissionId = Api.Id(c, "submissionId");
            var admin = Api.Admin(c);
            var submission = St.S.Submissions.FirstOrDefault(s => s.Id == submissionId) ?? throw new ApiError(404, "投稿不存在。");
            if (submission.Status != "pending")
                throw new ApiError(409, "该投稿已经审核过了。");

            var approve = Api.Bool(b, "approve") ?? throw new ApiError(422, "approve 必须是布尔值。");
            var categoryId = Api.Int(b, "category_id");
            if (categoryId is not null && St.S.Categories.All(x => x.Id != categoryId))
                throw new ApiError(400, "所选分类不存在。");

            if (approve && categoryId is null && submission.Kind == "new_game")
                throw new ApiError(422, "通过新游戏投稿时必须选择分类。");

            var now = DateTimeOffset.UtcNow;
            (submission.ReviewComment, submission.ReviewedAt, submission.UpdatedAt) = (NullIfBlank(Api.Str(b, "review_comment")), now, now);
            if (approve)
                Publish(submission, categoryId, now);
            else
                submission.Status = "rejected";

            St.Publish(submission.OwnerUserId, "submission_reviewed", new JsonObject
            {
                ["submission_id"] = submission.Id, ["game_id"] = submission.GameId, ["release_id"] = submission.ReleaseId,
                ["title"] = submission.Title, ["version"] = submission.Version, ["approved"] = approve, ["review_comment"] = submission.ReviewComment
            });
            St.Save();
            Console.WriteLine($"[platform] {admin.Username} {(approve ? "approved" : "rejected")} submission {submission.Id}");
            return Api.Msg(approve ? $"已通过投稿，版本 {submission.Version} 已发布。" : "已拒绝投稿。",
                new { game_id = submission.GameId, release_id = submission.ReleaseId });
        });

        api.On("GET", "/admin/client-log-batches", (c, b) =>
        {
            var limit = int.TryParse(c.Request.Query["limit"], out var l) ? Math.Clamp(l, 1, 1000) : 200;
            var offset = int.TryParse(c.Request.Query["offset"], out var o) ? Math.Max(0, o) : 0;
            Api.Admin(c);
            return Api.Ok(St.S.LogBatches.OrderByDescending(x => x.Id).Skip(offset).Take(limit).Select(BatchView).ToList());
        });

        api.On("DELETE", "/admin/client-logs/older-than-30-days", (c, b) =>
        {
            Api.Admin(c);
            var cutoff = DateTimeOffset.UtcNow.AddDays(-30);
            var old = St.S.LogBatches.Where(x => x.CreatedAt < cutoff).ToList();
            foreach (var batch in old)
            {
                File.Delete(St.Blob("logs", $"{batch.Id}.json"));
                St.S.LogBatches.Remove(batch);
            }

            St.Save();
            return Api.Msg($"已删除 {old.Count} 批 30 天前的客户端日志（{old.Sum(x => x.EntryCount)} 条）。",
                new { deleted_count = old.Count, deleted_entries = old.Sum(x => x.EntryCount) });
        });

        api.On("POST", "/admin/platform-client/releases/from-upload-sessions", (c, b) =>
        {
            var admin = Api.Admin(c);
            if (admin.Role != "super_admin")
                throw new ApiError(403, "只有超级管理员可以发布平台客户端。");

            var task = ContentRoutes.StartPlatformRelease(admin, Api.Required(b, "version", "版本号"),
                Api.Required(b, "update_session_id", "update_session_id"), Api.Required(b, "installer_session_id", "installer_session_id"));
            return Api.Ok(Api.TaskView(task));
        });
    }

    /// <summary>Approval: a new game (owner = submitter) or a new version becomes the current release. Gate held.</summary>
    static void Publish(Submission submission, int? categoryId, DateTimeOffset now)
    {
        var owner = St.FindUser(submission.OwnerUserId);
        Game game;
        if (submission.Kind == "new_game")
        {
            game = new Game
            {
                Id = St.Next("game"), Title = submission.Title, Description = submission.Description, CategoryId = categoryId,
                OwnerUserId = submission.OwnerUserId, IsVisible = true, CreatedAt = now
            };
            St.S.Games.Add(game);
        }
        else
        {
            game = St.S.Games.FirstOrDefault(g => g.Id == submission.GameId) ?? throw new ApiError(409, "要更新的游戏已不存在。");
            game.CategoryId = categoryId ?? game.CategoryId;
        }

        var release = new Release
        {
            Id = St.Next("release"), GameId = game.Id, Version = submission.Version, EntryExecutable = submission.EntryExecutable,
            SavePath = submission.SavePath, AllowFileModifications = submission.AllowFileModifications, ManifestSha256 = submission.ManifestSha256,
            Changelog = submission.Changelog ?? submission.Notes, SubmissionId = submission.Id, CreatedAt = now
        };
        St.S.Releases.Add(release);
        (game.CurrentReleaseId, game.UpdatedAt) = (release.Id, now);
        (submission.Status, submission.GameId, submission.ReleaseId, submission.CategoryId) = ("approved", game.Id, release.Id, game.CategoryId);
        var developer = owner?.Username ?? string.Empty;
        if (submission.Kind == "new_game")
        {
            St.PublishMany(St.S.Follows.Where(f => f.DeveloperUserId == submission.OwnerUserId).Select(f => f.UserId), "followed_developer_game_published", () => new JsonObject
            {
                ["developer_user_id"] = submission.OwnerUserId, ["developer_username"] = developer, ["game_id"] = game.Id,
                ["game_title"] = game.Title, ["release_id"] = release.Id, ["version"] = release.Version
            });
        }
        else
        {
            St.PublishMany(St.S.Library.Where(e => e.GameId == game.Id).Select(e => e.UserId), "game_release_published", () => new JsonObject
            {
                ["game_id"] = game.Id, ["release_id"] = release.Id, ["title"] = game.Title, ["version"] = release.Version,
                ["developer_user_id"] = submission.OwnerUserId, ["developer_username"] = developer
            });
        }
    }

    /// <summary>The acting admin and the target user; only a super_admin may change a super_admin or another admin's role.</summary>
    static (User Admin, User Target) Editable(HttpContext c, int userId)
    {
        var admin = Api.Admin(c);
        var user = St.FindUser(userId) ?? throw new ApiError(404, "用户不存在。");
        if (user.Role == "super_admin" && user.Id != admin.Id)
            throw new ApiError(403, "不能修改超级管理员。");

        if (user.Role == "admin" && admin.Role != "super_admin" && user.Id != admin.Id)
            throw new ApiError(403, "只有超级管理员可以修改管理员。");

        return (admin, user);
    }

    static IResult SetRole(HttpContext c, int userId, string role)
    {
        lock (St.Gate)
        {
            var admin = Api.Admin(c);
            if (admin.Role != "super_admin")
                throw new ApiError(403, "只有超级管理员可以调整管理员身份。");

            var (_, user) = Editable(c, userId);
            if (user.Id == admin.Id)
                throw new ApiError(400, "不能调整自己的身份。");

            user.Role = role;
            user.UpdatedAt = DateTimeOffset.UtcNow;
            St.Save();
            return Api.Msg(role == "admin" ? $"已将 {user.Username} 设为管理员。" : $"已取消 {user.Username} 的管理员身份。");
        }
    }

    static string UniqueName(string name, int? selfId)
        => St.S.Categories.Any(x => x.Id != selfId && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
            ? throw new ApiError(409, "分类名称已存在。")
            : name;

    static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    static object BatchView(LogBatch x) => new
    {
        id = x.Id, session_id = x.SessionId, user_id = x.UserId, username_snapshot = x.UsernameSnapshot, source_ip = x.SourceIp,
        client_version = x.ClientVersion, startup_status = x.StartupStatus, entry_count = x.EntryCount, warning_count = x.WarningCount,
        error_count = x.ErrorCount, created_at = Api.T(x.CreatedAt)
    };
}
