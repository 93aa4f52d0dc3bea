// Stand-in of the TorraVan platform server (the real backend is not available).
// State: every record lives in memory and is saved to <data>/state.json on each change; blobs
// (content chunks, manifests, upload-session parts, platform-client packages, cloud saves,
// client logs) are files in folders under <data>.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PlatformServer;

sealed class ApiError(int status, string detail) : Exception(detail)
{
    public int Status { get; } = status;
}

sealed class User
{
    public int Id; public string Username = ""; public string Email = ""; public string PasswordHash = "";
    public string Signature = ""; public string Gender = "secret"; public string Role = "user"; public bool CanUpload;
    public int UploadLimitPerHour = 10; public long DownloadLimitBytesPerHour = 10L * 1024 * 1024 * 1024;
    public DateTimeOffset CreatedAt; public DateTimeOffset UpdatedAt;
    public bool IsAdmin => Role is "admin" or "super_admin";
}

sealed class Token { public int UserId; public string Kind = ""; public string ClientName = ""; public string Login = ""; public DateTimeOffset ExpiresAt; }
sealed class Category { public int Id; public string Name = ""; public DateTimeOffset CreatedAt; }

sealed class Game
{
    public int Id; public string Title = ""; public string Description = ""; public int? CategoryId; public int? OwnerUserId;
    public bool IsVisible = true; public int? CurrentReleaseId; public long DownloadCount;
    public DateTimeOffset CreatedAt; public DateTimeOffset UpdatedAt;
}

sealed class Release
{
    public int Id; public int GameId; public string Version = ""; public string EntryExecutable = ""; public string SavePath = "";
    public bool AllowFileModifications; public string? ManifestSha256; public string? Changelog; public int? SubmissionId;
    public DateTimeOffset CreatedAt;
}

sealed class Follow { public int UserId; public int DeveloperUserId; public DateTimeOffset CreatedAt; }
sealed class LibraryEntry { public int Id; public int UserId; public int GameId; public JsonObject Data = new(); public DateTimeOffset UpdatedAt; }
sealed class ChunkMeta { public int RawSize; public string Compression = "gzip"; public string CompressedSha256 = ""; public int CompressedSize; }

sealed class UploadPermission
{
    public int Id; public int UserId; public string GameName = ""; public string Summary = ""; public string Status = "pending";
    public string? ReviewComment; public int? ReviewerUserId; public DateTimeOffset CreatedAt; public DateTimeOffset? ReviewedAt;
}

sealed class Submission
{
    public int Id; public int OwnerUserId; public int? GameId; public string Kind = "new_game"; public string Title = "";
    public string Version = ""; public string Description = ""; public string EntryExecutable = ""; public string SavePath = "";
    public bool AllowFileModifications; public string? ManifestSha256; public string Notes = ""; public string? Changelog;
    public string Status = "pending"; public string? ReviewComment; public int? CategoryId; public int? ReleaseId;
    public DateTimeOffset CreatedAt; public DateTimeOffset UpdatedAt; public DateTimeOffset? ReviewedAt;
}

sealed class UploadSession
{
    public string Id = ""; public int OwnerUserId; public string TaskType = ""; public string OriginalName = ""; public long SizeBytes;
    public int ChunkSize; public int TotalChunks; public JsonObject Payload = new(); public SortedSet<int> Received = new();
    public string Status = "uploading"; public string? PackageSha256; public int? TaskId; public bool Consumed;
    public DateTimeOffset CreatedAt; public DateTimeOffset ExpiresAt;
}

sealed class UploadTask
{
    public int Id; public string TaskType = ""; public string Status = "pending"; public int OwnerUserId; public string PackageOriginalName = "";
    public long PackageSizeBytes; public string StatusDetail = ""; public string? ErrorMessage; public JsonObject? Result;
    public List<string> SessionIds = new(); public string Version = ""; public DateTimeOffset CreatedAt; public DateTimeOffset UpdatedAt;
}

sealed class CloudSave
{
    public int Id; public int UserId; public int GameId; public int? InstalledReleaseId; public string SaveContentHash = "";
    public string ArchiveFormat = "7z"; public long ArchiveSizeBytes; public string ArchiveSha256 = ""; public string File = "";
    public DateTimeOffset CreatedAt; public DateTimeOffset UpdatedAt;
}

sealed class PlaySession
{
    public int Id; public int UserId; public int GameId; public int? ReleaseId; public string? LaunchedExecutable; public int? RootProcessId;
    public string TrackingMode = ""; public string Status = "active"; public string StartedAtClient = ""; public string? LastHeartbeatAtClient;
    public string? EndedAtClient; public string? ExitReason; public int? ExitCode; public DateTimeOffset StartedAt;
    public DateTimeOffset? LastHeartbeatAt; public DateTimeOffset? EndedAt; public long DurationSeconds;
}

sealed class LogBatch
{
    public int Id; public string SessionId = ""; public int? UserId; public string? UsernameSnapshot; public string SourceIp = "";
    public string ClientVersion = ""; public string StartupStatus = "ok"; public int EntryCount; public int WarningCount; public int ErrorCount;
    public DateTimeOffset CreatedAt;
}

sealed class PlatformRelease
{
    public int Id; public string Version = ""; public string PackageFile = ""; public string PackageSha256 = ""; public long PackageSizeBytes;
    public string InstallerFile = ""; public string InstallerSha256 = ""; public long InstallerSizeBytes; public int TaskId;
    public DateTimeOffset CreatedAt;
}

sealed class RealtimeEvent { public string MessageId = ""; public int UserId; public string Type = ""; public JsonObject Payload = new(); public DateTimeOffset CreatedAt; }

sealed class State
{
    public Dictionary<string, int> Seq = new();
    public List<User> Users = new(); public Dictionary<string, Token> Tokens = new(); public List<Category> Categories = new();
    public List<Game> Games = new(); public List<Release> Releases = new(); public List<Follow> Follows = new();
    public List<LibraryEntry> Library = new(); public Dictionary<string, ChunkMeta> Chunks = new(); public HashSet<string> Manifests = new();
    public List<UploadPermission> Permissions = new(); public List<Submission> Submissions = new(); public List<UploadSession> Sessions = new();
    public List<UploadTask> Tasks = new(); public List<CloudSave> CloudSaves = new(); public List<PlaySession> PlaySessions = new();
    public List<LogBatch> LogBatches = new(); public List<PlatformRelease> PlatformReleases = new(); public List<RealtimeEvent> Events = new();
}

static class St
{
    public static readonly object Gate = new();
    public static State S = new();
    public static string Dir = "";
    static readonly JsonSerializerOptions FileOpts = new() { IncludeFields = true, WriteIndented = true };
    static readonly ConcurrentDictionary<int, ConcurrentDictionary<Guid, Socket>> Sockets = new();

    public sealed class Socket(WebSocket ws, string login)
    {
        public WebSocket Ws { get; } = ws;
        public string Login { get; } = login;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    public static void Load(string dir)
    {
        Dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(Dir);
        var file = Path.Combine(Dir, "state.json");
        if (File.Exists(file))
            S = JsonSerializer.Deserialize<State>(File.ReadAllText(file), FileOpts) ?? new State();
    }

    /// <summary>Called with Gate held after every change.</summary>
    public static void Save()
    {
        var file = Path.Combine(Dir, "state.json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(S, FileOpts));
        File.Move(file + ".tmp", file, true);
    }

    public static T Locked<T>(Func<T> action)
    {
        lock (Gate)
        {
            return action();
        }
    }

    public static int Next(string kind)
    {
        S.Seq[kind] = S.Seq.GetValueOrDefault(kind) + 1;
        return S.Seq[kind];
    }

    public static string Blob(string area, string name)
    {
        var folder = Path.Combine(Dir, area);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static bool IsSha(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static string TokenKey(string token) => Sha256Hex(Encoding.UTF8.GetBytes(token));

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256$100000${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool VerifyPassword(string password, string stored)
    {
        var parts = stored.Split('$');
        if (parts.Length != 4 || !int.TryParse(parts[1], out var iterations))
            return false;

        var expected = Convert.FromBase64String(parts[3]);
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[2]), iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    public static User? FindUser(int id) => S.Users.FirstOrDefault(u => u.Id == id);

    public static User? FindUser(string username) => S.Users.FirstOrDefault(u => string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));

    public static Game GameOr404(int id) => S.Games.FirstOrDefault(g => g.Id == id) ?? throw new ApiError(404, "游戏不存在。");

    public static Release? CurrentRelease(Game game) => S.Releases.FirstOrDefault(r => r.Id == game.CurrentReleaseId);

    public static string ManifestPath(string sha) => Blob("manifests", sha.ToLowerInvariant() + ".json");

    public static string ChunkPath(string sha) => Blob("chunks", sha.ToLowerInvariant() + ".gz");

    public static void RevokeTokens(int userId)
    {
        foreach (var key in S.Tokens.Where(t => t.Value.UserId == userId).Select(t => t.Key).ToList())
            S.Tokens.Remove(key);
    }

    /// <summary>Ends a login: every token issued from it stops working and its realtime connections are closed. Gate held.</summary>
    public static void EndLogin(string login)
    {
        foreach (var key in S.Tokens.Where(t => t.Value.Login == login).Select(t => t.Key).ToList())
            S.Tokens.Remove(key);

        foreach (var socket in Sockets.Values.SelectMany(sockets => sockets.Values).Where(socket => socket.Login == login))
            _ = SendAsync(socket, ws => ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "logged out", CancellationToken.None));
    }

    /// <summary>Stores an event for the user (kept until acked) and pushes it to the user's open sockets. Gate held.</summary>
    public static void Publish(int userId, string type, JsonObject payload)
    {
        var evt = new RealtimeEvent { MessageId = Guid.NewGuid().ToString("N"), UserId = userId, Type = type, Payload = payload, CreatedAt = DateTimeOffset.UtcNow };
        S.Events.Add(evt);
        if (!Sockets.TryGetValue(userId, out var sockets) || sockets.IsEmpty)
            return;

        var frame = Encoding.UTF8.GetBytes(Api.Serialize(Api.EventView(evt)));
        foreach (var socket in sockets.Values)
            _ = SendAsync(socket, ws => ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Text, true, CancellationToken.None));
    }

    public static void PublishMany(IEnumerable<int> userIds, string type, Func<JsonObject> payload)
    {
        foreach (var id in userIds.Distinct())
            Publish(id, type, payload());
    }

    static async Task SendAsync(Socket socket, Func<WebSocket, Task> send)
    {
        await socket.SendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (socket.Ws.State == WebSocketState.Open)
                await send(socket.Ws).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
        }
        finally
        {
            socket.SendLock.Release();
        }
    }

    public static Guid Attach(int userId, WebSocket ws, string login)
    {
        var id = Guid.NewGuid();
        Sockets.GetOrAdd(userId, _ => new ConcurrentDictionary<Guid, Socket>())[id] = new Socket(ws, login);
        return id;
    }

    public static void Detach(int userId, Guid id)
    {
        if (Sockets.TryGetValue(userId, out var sockets))
            sockets.TryRemove(id, out _);
    }
}
