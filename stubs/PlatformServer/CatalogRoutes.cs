// Stand-in of the TorraVan platform server: catalogue (categories, games, releases, manifests),
// developer profiles and follows, and the per-user library index.
using System.Text.Json.Nodes;

namespace PlatformServer;

static class CatalogRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.On("GET", "/categories", (c, b) => Api.Ok(St.S.Categories.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).Select(Api.CategoryView).ToList()));

        api.On("GET", "/games", (c, b) =>
        {
            var q = c.Request.Query;
            var games = VisibleGames(Api.OptionalUser(c));
            if (int.TryParse(q["category_id"], out var categoryId))
                games = games.Where(g => g.CategoryId == categoryId);

            return Api.Ok(Sorted(Search(games, q["q"]), q["sort"], q["order"]).Select(Api.GameView).ToList());
        });

        api.On("GET", "/games/{gameId:int}", (c, b) => Api.Ok(Api.GameView(VisibleGame(c, Api.Id(c, "gameId")))));

        api.On("GET", "/games/developers/{developerId:int}", (c, b) =>
        {
            var developerId = Api.Id(c, "developerId");
            var viewer = Api.OptionalUser(c);
            var developer = St.FindUser(developerId) ?? throw new ApiError(404, "开发者不存在。");
            return Api.Ok(new
            {
                id = developer.Id, username = developer.Username, signature = developer.Signature,
                gender = developer.Gender, role = developer.Role, created_at = Api.T(developer.CreatedAt),
                published_game_count = St.S.Games.Count(g => g.OwnerUserId == developer.Id && g.IsVisible && g.CurrentReleaseId is not null),
                follower_count = St.S.Follows.Count(f => f.DeveloperUserId == developer.Id),
                is_following = viewer is not null && St.S.Follows.Any(f => f.UserId == viewer.Id && f.DeveloperUserId == developer.Id)
            });
        });

        api.On("GET", "/games/developers/{developerId:int}/games", (c, b) =>
        {
            var developerId = Api.Id(c, "developerId");
            var q = c.Request.Query;
            _ = St.FindUser(developerId) ?? throw new ApiError(404, "开发者不存在。");
            var games = VisibleGames(Api.OptionalUser(c)).Where(g => g.OwnerUserId == developerId);
            return Api.Ok(Sorted(Search(games, q["q"]), q["sort"], q["order"]).Select(Api.GameView).ToList());
        });

        api.On("GET", "/games/developers/follows/mine", (c, b) =>
        {
            var user = Api.Need(c);
            return Api.Ok(St.S.Follows.Where(f => f.UserId == user.Id).OrderByDescending(f => f.CreatedAt)
                .Select(f => new
                {
                    user_id = f.DeveloperUserId,
                    developer_username = St.FindUser(f.DeveloperUserId)?.Username ?? $"#{f.DeveloperUserId}",
                    published_game_count = St.S.Games.Count(g => g.OwnerUserId == f.DeveloperUserId && g.IsVisible),
                    followed_at = Api.T(f.CreatedAt)
                }).ToList());
        });

        api.On("POST", "/games/developers/{developerId:int}/follow", (c, b) =>
        {
            var developerId = Api.Id(c, "developerId");
            var user = Api.Need(c);
            var developer = St.FindUser(developerId) ?? throw new ApiError(404, "开发者不存在。");
            if (developer.Id == user.Id)
                throw new ApiError(400, "不能关注自己。");

            if (!St.S.Follows.Any(f => f.UserId == user.Id && f.DeveloperUserId == developerId))
            {
                St.S.Follows.Add(new Follow { UserId = user.Id, DeveloperUserId = developerId, CreatedAt = DateTimeOffset.UtcNow });
                St.Save();
            }

            return Api.Msg($"已关注 {developer.Username}。");
        });

        api.On("DELETE", "/games/developers/{developerId:int}/follow", (c, b) =>
        {
            var developerId = Api.Id(c, "developerId");
            var user = Api.Need(c);
            if (St.S.Follows.RemoveAll(f => f.UserId == user.Id && f.DeveloperUserId == developerId) > 0)
                St.Save();

            return Api.Msg("已取消关注。");
        });

        api.On("GET", "/games/library-index/mine", (c, b) =>
        {
            var user = Api.Need(c);
            return Api.Ok(St.S.Library.Where(e => e.UserId == user.Id).OrderBy(e => e.GameId).Select(e =>
            {
                var node = (JsonObject)e.Data.DeepClone();
                node["id"] = e.Id;
                node["user_id"] = e.UserId;
                node["game_id"] = e.GameId;
                node["updated_at"] = Api.T(e.UpdatedAt);
                return node;
            }).ToList());
        });

        api.On("PUT", "/games/library-index/mine", (c, b) =>
        {
            var user = Api.Need(c);
            var items = Api.Get(b, "entries") as JsonArray ?? throw new ApiError(422, "entries 必须是数组。");
            var entries = new Dictionary<int, JsonObject>();
            foreach (var item in items)
            {
                var entry = item as JsonObject ?? throw new ApiError(422, "entries 的每一项必须是对象。");
                var gameId = Api.Int(entry, "game_id") ?? throw new ApiError(422, "game_id 必须是整数。");
                entry["installed_release_id"] = Api.Int(entry, "installed_release_id") ?? 0;
                entries[gameId] = entry;
            }

            var now = DateTimeOffset.UtcNow;
            var previous = St.S.Library.Where(e => e.UserId == user.Id).ToDictionary(e => e.GameId);
            St.S.Library.RemoveAll(e => e.UserId == user.Id);
            foreach (var (gameId, data) in entries.OrderBy(pair => pair.Key))
            {
                if (!previous.ContainsKey(gameId) && St.S.Games.FirstOrDefault(g => g.Id == gameId) is { } game)
                    game.DownloadCount++;

                St.S.Library.Add(new LibraryEntry
                {
                    Id = previous.TryGetValue(gameId, out var old) ? old.Id : St.Next("library"), UserId = user.Id, GameId = gameId,
                    Data = data, UpdatedAt = now
                });
            }

            St.Save();
            return Api.Msg($"游戏库索引已同步（{entries.Count} 个游戏）。", new { count = entries.Count });
        });

        api.On("GET", "/games/{gameId:int}/release-info", (c, b) =>
        {
            var gameId = Api.Id(c, "gameId");
            var game = VisibleGame(c, gameId);
            var release = St.CurrentRelease(game) ?? throw new ApiError(404, "该游戏还没有发布版本。");
            return Api.Ok(Api.ReleaseView(game, release));
        });

        api.On("GET", "/games/{gameId:int}/releases", (c, b) =>
        {
            var gameId = Api.Id(c, "gameId");
            var game = VisibleGame(c, gameId);
            return Api.Ok(St.S.Releases.Where(r => r.GameId == game.Id).OrderByDescending(r => r.Id).Select(r => Api.ReleaseView(game, r)).ToList());
        });

        api.On("POST", "/games/release-checks", (c, b) =>
        {
            var user = Api.Need(c);
            var results = new List<object>();
            foreach (var item in Api.Get(b, "items") as JsonArray ?? new JsonArray())
            {
                if (item is not JsonObject o || Api.Int(o, "game_id") is not { } gameId
                    || VisibleGames(user).FirstOrDefault(g => g.Id == gameId) is not { } game || St.CurrentRelease(game) is not { } current)
                {
                    continue;
                }

                var installed = Api.Int(o, "installed_release_id") ?? 0;
                var installedVersion = St.S.Releases.FirstOrDefault(r => r.Id == installed)?.Version;
                results.Add(new
                {
                    game_id = game.Id, title = game.Title, installed_release_id = installed, installed_version = installedVersion,
                    latest_release_id = current.Id, latest_version = current.Version, update_available = current.Id > installed
                });
            }

            return Api.Ok(results);
        });

        api.On("GET", "/games/{gameId:int}/release-manifest", (c, b) =>
        {
            var gameId = Api.Id(c, "gameId");
            var release = St.CurrentRelease(VisibleGame(c, gameId)) ?? throw new ApiError(404, "该游戏还没有发布版本。");
            return ManifestResult(release);
        });

        api.On("GET", "/games/{gameId:int}/releases/{releaseId:int}/manifest", (c, b) =>
        {
            var gameId = Api.Id(c, "gameId");
            var releaseId = Api.Id(c, "releaseId");
            return ManifestResult(ReleaseOf(VisibleGame(c, gameId), releaseId));
        });

        api.On("GET", "/games/{gameId:int}/releases/{releaseId:int}/integrity-info", (c, b) =>
        {
            var gameId = Api.Id(c, "gameId");
            var releaseId = Api.Id(c, "releaseId");
            var game = VisibleGame(c, gameId);
            var release = ReleaseOf(game, releaseId);
            return Api.Ok(new
            {
                game_id = game.Id, release_id = release.Id, version = release.Version,
                allow_file_modifications = release.AllowFileModifications, package_manifest_sha256 = release.ManifestSha256,
                save_path = release.SavePath
            });
        });
    }

    public static IEnumerable<Game> VisibleGames(User? user)
        => St.S.Games.Where(g => user?.IsAdmin == true || g.OwnerUserId == user?.Id || (g.IsVisible && g.CurrentReleaseId is not null));

    public static Game VisibleGame(HttpContext c, int gameId)
        => VisibleGames(Api.OptionalUser(c)).FirstOrDefault(g => g.Id == gameId) ?? throw new ApiError(404, "游戏不存在。");

    static Release ReleaseOf(Game game, int releaseId)
        => St.S.Releases.FirstOrDefault(r => r.Id == releaseId && r.GameId == game.Id) ?? throw new ApiError(404, "版本不存在。");

    /// <summary>The stored manifest_json text, verbatim (the client hashed those exact bytes).</summary>
    static IResult ManifestResult(Release release)
    {
        var path = release.ManifestSha256 is { } sha ? St.ManifestPath(sha) : null;
        if (path is null || !File.Exists(path))
            throw new ApiError(404, "该版本没有内容清单。");

        return Results.Text(File.ReadAllText(path), "application/json; charset=utf-8");
    }

    public static IEnumerable<Game> Search(IEnumerable<Game> games, string? query)
    {
        var text = (query ?? string.Empty).Trim();
        return text.Length == 0
            ? games
            : games.Where(g => g.Title.Contains(text, StringComparison.OrdinalIgnoreCase) || g.Description.Contains(text, StringComparison.OrdinalIgnoreCase));
    }

    public static IEnumerable<Game> Sorted(IEnumerable<Game> games, string? sort, string? order)
    {
        var asc = string.Equals(order, "asc", StringComparison.OrdinalIgnoreCase);
        Func<Game, object> key = sort switch
        {
            "updated_at" => g => g.UpdatedAt,
            "created_at" => g => g.CreatedAt,
            "download_count" => g => g.DownloadCount,
            _ => g => g.Title
        };
        var comparer = Comparer<object>.Create((x, y) => x is string a && y is string b
            ? StringComparer.CurrentCultureIgnoreCase.Compare(a, b)
            : Comparer<object>.Default.Compare(x, y));
        var ordered = asc ? games.OrderBy(key, comparer) : games.OrderByDescending(key, comparer);
        return ordered.ThenBy(g => g.Id);
    }
}
