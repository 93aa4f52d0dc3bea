using TorraVan.Client.Core.Logging;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorraVan.Client.Services.Transfers;
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Services.Api;

/// <summary>
/// One instance owns two HttpClient objects plus mutable auth state, so it is disposed as a unit;
/// AccessToken and the refresh handler are plain fields read by every request without any locking.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Used for every call whose response is consumed in full, either as JSON or as a bare success
    /// check.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Used only by SendStreamingAsync, whose calls complete once headers arrive; being separate,
    /// it keeps long-running downloads in their own connection pool apart from the JSON calls.
    /// </summary>
    private readonly HttpClient _streamingHttpClient;
    /// <summary>
    /// Drives multi-part file uploads; this class only supplies the session create, status,
    /// chunk-upload and finalize calls to it as delegates.
    /// </summary>
    private readonly ChunkedUploadService _chunkedUploadService = new();
    /// <summary>
    /// Applied only when reading responses, so server field casing need not match model property
    /// casing; outgoing payloads use default options and take their wire names straight from the
    /// anonymous-type property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Invoked at most once per request, after a first 401; returning true asks for a retry, which
    /// only helps if the handler has updated AccessToken, because the rebuilt request reads it
    /// again.
    /// </summary>
    private Func<CancellationToken, Task<bool>>? _accessTokenRefreshHandler;
    public string BaseUrl { get; }
    /// <summary>
    /// Empty means CreateRequest attaches no Authorization header at all.
    /// </summary>
    public string AccessToken { get; private set; } = string.Empty;

    public ApiClient(string baseUrl)
    {
        // Every endpoint path starts with '/', so trimming here keeps the join to a single slash:
        // a base ending in 'api/' plus '/games' becomes 'api/games'.
        BaseUrl = baseUrl.TrimEnd('/');
        _httpClient = CreateHttpClient();
        _streamingHttpClient = CreateHttpClient();
    }

    public void Dispose()
    {
        // Each client owns its handler, so disposing the clients also closes their pooled
        // connections.
        _httpClient.Dispose();
        _streamingHttpClient.Dispose();
    }

    public void SetAccessToken(string token)
    {
        // A null token is normalized to empty, which stops later requests from carrying an
        // Authorization header instead of sending 'Bearer' with no value.
        AccessToken = token ?? string.Empty;
    }

    public void SetAccessTokenRefreshHandler(Func<CancellationToken, Task<bool>>? refreshHandler)
    {
        // Passing null removes the handler, after which a 401 is no longer retried and surfaces as
        // ApiException.
        _accessTokenRefreshHandler = refreshHandler;
    }

    public Task<SimpleMessageResponse> SendRegisterEmailCodeAsync(string username, string email, string password, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>("/auth/register/email-code", new
        {
            username,
            email,
            password
        }, cancellationToken, allowAuthRetry: true);

    public Task<SimpleMessageResponse> RegisterAsync(string username, string email, string password, string emailCode, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>("/auth/register", new
        {
            username,
            email,
            password,
            email_code = emailCode
        }, cancellationToken, allowAuthRetry: true);

    public async Task<AuthPayload> LoginAsync(string username, string password, string clientName, CancellationToken cancellationToken = default)
    {
        // Auth retry is off, so a 401 from bad credentials is reported directly instead of
        // invoking the token refresh handler.
        var payload = await PostJsonAsync<AuthPayload>("/auth/login", new
        {
            username,
            password,
            client_name = clientName
        }, cancellationToken, allowAuthRetry: false).ConfigureAwait(false);
        // Storing the token here means every later request built by CreateRequest carries it as a
        // Bearer header.
        SetAccessToken(payload.AccessToken);
        return payload;
    }

    public async Task<AuthPayload> RefreshAsync(string refreshToken, string clientName, CancellationToken cancellationToken = default)
    {
        // Retry is off here too: a rejected refresh token must not lead to another refresh attempt
        // through the handler.
        var payload = await PostJsonAsync<AuthPayload>("/auth/refresh", new
        {
            refresh_token = refreshToken,
            client_name = clientName
        }, cancellationToken, allowAuthRetry: false).ConfigureAwait(false);
        // Only the access token is kept on this instance; any other payload fields are returned to
        // the caller, who holds whatever later RefreshAsync or LogoutAsync calls need.
        SetAccessToken(payload.AccessToken);
        return payload;
    }

    /// <summary>
    /// Goes through PostNoContentAsync, so a success body is ignored and only a non-success status
    /// raises ApiException.
    /// </summary>
    public Task LogoutAsync(string refreshToken, CancellationToken cancellationToken = default)
        => PostNoContentAsync("/auth/logout", new { refresh_token = refreshToken }, cancellationToken);

    public Task<UserProfile> GetMeAsync(CancellationToken cancellationToken = default)
        => GetAsync<UserProfile>("/auth/me", cancellationToken);

    /// <summary>
    /// All four fields are always sent, including any the caller leaves unchanged.
    /// </summary>
    public Task<UserProfile> UpdateMeAsync(string username, string email, string signature, string gender, CancellationToken cancellationToken = default)
        => PatchJsonAsync<UserProfile>("/auth/me", new
        {
            username,
            email,
            signature,
            gender
        }, cancellationToken);

    public Task<SimpleMessageResponse> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>("/auth/change-password", new
        {
            current_password = currentPassword,
            new_password = newPassword
        }, cancellationToken, allowAuthRetry: true);

    /// <summary>
    /// Both password-reset calls run without auth retry, so a 401 from them is reported as is.
    /// </summary>
    public Task<SimpleMessageResponse> SendResetPasswordEmailCodeAsync(string username, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>("/auth/reset-password/email-code", new
        {
            username
        }, cancellationToken, allowAuthRetry: false);

    public Task<SimpleMessageResponse> ResetPasswordAsync(string username, string emailCode, string newPassword, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>("/auth/reset-password", new
        {
            username,
            email_code = emailCode,
            new_password = newPassword
        }, cancellationToken, allowAuthRetry: false);

    public Task<List<CategoryInfo>> GetCategoriesAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<CategoryInfo>>("/categories", cancellationToken);

    /// <summary>
    /// view, sort and order are always sent; category_id and q are added only when given, and
    /// search text is trimmed. For example, categoryId 5 and searchText ' rpg ' with the defaults
    /// give '/games?view=all&amp;sort=name&amp;order=desc&amp;category_id=5&amp;q=rpg'.
    /// </summary>
    public async Task<List<GameSummary>> ListGamesAsync(int? categoryId = null, string view = "all", string sort = "name", string order = "desc", string searchText = "", CancellationToken cancellationToken = default)
    {
        var parameters = new List<string>
        {
            $"view={Uri.EscapeDataString(view)}",
            $"sort={Uri.EscapeDataString(sort)}",
            $"order={Uri.EscapeDataString(order)}"
        };
        if (categoryId.HasValue)
        {
            parameters.Add($"category_id={categoryId.Value}");
        }

        // Whitespace-only search text counts as no search and omits q entirely.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            parameters.Add("q=" + Uri.EscapeDataString(searchText.Trim()));
        }

        var path = "/games";
        if (parameters.Count > 0)
        {
            path += "?" + string.Join("&", parameters);
        }

        return await GetAsync<List<GameSummary>>(path, cancellationToken).ConfigureAwait(false);
    }

    public Task<GameSummary> GetGameSummaryAsync(int gameId, CancellationToken cancellationToken = default)
        => GetAsync<GameSummary>($"/games/{gameId}", cancellationToken);

    /// <summary>
    /// Same query building as ListGamesAsync but without the view or category filters, scoped by
    /// the developer id in the path.
    /// </summary>
    public async Task<List<GameSummary>> ListDeveloperGamesAsync(int developerUserId, string sort = "name", string order = "desc", string searchText = "", CancellationToken cancellationToken = default)
    {
        var parameters = new List<string>
        {
            $"sort={Uri.EscapeDataString(sort)}",
            $"order={Uri.EscapeDataString(order)}"
        };
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            parameters.Add("q=" + Uri.EscapeDataString(searchText.Trim()));
        }

        var path = $"/games/developers/{developerUserId}/games";
        if (parameters.Count > 0)
        {
            path += "?" + string.Join("&", parameters);
        }

        return await GetAsync<List<GameSummary>>(path, cancellationToken).ConfigureAwait(false);
    }

    public Task<DeveloperProfileSummary> GetDeveloperProfileAsync(int developerUserId, CancellationToken cancellationToken = default)
        => GetAsync<DeveloperProfileSummary>($"/games/developers/{developerUserId}", cancellationToken);

    public Task<List<FollowedDeveloperRecord>> ListFollowedDevelopersAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<FollowedDeveloperRecord>>("/games/developers/follows/mine", cancellationToken);

    public Task<List<UserGameLibraryEntryRecord>> GetMyLibraryIndexAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<UserGameLibraryEntryRecord>>("/games/library-index/mine", cancellationToken);

    /// <summary>
    /// Sends the whole list wrapped in an entries property; an empty list is still sent.
    /// </summary>
    public Task<SimpleMessageResponse> ReplaceMyLibraryIndexAsync(IReadOnlyList<UserGameLibraryEntrySyncItem> entries, CancellationToken cancellationToken = default)
        => PutJsonAsync<SimpleMessageResponse>("/games/library-index/mine", new { entries }, cancellationToken);

    /// <summary>
    /// Follow has no body: CreateJsonContent turns the null payload into an empty non-JSON body.
    /// </summary>
    public Task<SimpleMessageResponse> FollowDeveloperAsync(int developerUserId, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>($"/games/developers/{developerUserId}/follow", null, cancellationToken, allowAuthRetry: true);

    public Task<SimpleMessageResponse> UnfollowDeveloperAsync(int developerUserId, CancellationToken cancellationToken = default)
        => DeleteAsync<SimpleMessageResponse>($"/games/developers/{developerUserId}/follow", cancellationToken);

    public Task<ReleaseInfo> GetReleaseInfoAsync(int gameId, CancellationToken cancellationToken = default)
        => GetAsync<ReleaseInfo>($"/games/{gameId}/release-info", cancellationToken);

    public Task<List<CloudSaveRecord>> ListCloudSavesAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<CloudSaveRecord>>("/cloud-saves/mine", cancellationToken);

    public Task<CloudSaveRecord> GetCloudSaveAsync(int gameId, CancellationToken cancellationToken = default)
        => GetAsync<CloudSaveRecord>($"/cloud-saves/games/{gameId}", cancellationToken);

    /// <summary>
    /// Sends a multipart form with the release id and content hash as text fields and the archive
    /// as a streamed file part with progress reporting; a null release id or hash goes out as an
    /// empty string.
    /// </summary>
    public async Task<CloudSaveUploadResponse> UploadCloudSaveAsync(
        int gameId,
        string archivePath,
        int? installedReleaseId,
        string saveContentHash,
        Func<int, string, Task>? progress = null,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
    {
        return await SendHttpWithAuthRetryAsync(
            () =>
            {
                // The factory builds the whole request, including opening the file, so a retry
                // after a token refresh reads from a newly opened stream rather than one already
                // consumed.
                var request = CreateRequest(HttpMethod.Put, $"/cloud-saves/games/{gameId}");
                var form = new MultipartFormDataContent();
                form.Add(new StringContent(installedReleaseId?.ToString() ?? string.Empty), "installed_release_id");
                form.Add(new StringContent(saveContentHash ?? string.Empty), "save_content_hash");
                // If the archive cannot be opened, the exception escapes from the factory before
                // anything is sent.
                var fileStream = File.OpenRead(archivePath);
                var archiveContent = new ProgressableStreamContent(fileStream, fileStream.Length, progress, executionController);
                archiveContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The part is named archive and carries the file name without its directory.
                form.Add(archiveContent, "archive", Path.GetFileName(archivePath));
                request.Content = form;
                return request;
            },
            (request, ct) => _httpClient.SendAsync(request, ct),
            ReadJsonAsync<CloudSaveUploadResponse>,
            cancellationToken,
            allowAuthRetry: true).ConfigureAwait(false);
    }

    /// <summary>
    /// The returned response is still open; the caller reads its body stream and must dispose it.
    /// </summary>
    public Task<HttpResponseMessage> DownloadCloudSaveAsync(int gameId, CancellationToken cancellationToken = default)
        => SendStreamingAsync(HttpMethod.Get, $"/cloud-saves/games/{gameId}/download", null, cancellationToken);

    public Task<SimpleMessageResponse> DeleteCloudSaveAsync(int gameId, CancellationToken cancellationToken = default)
        => DeleteAsync<SimpleMessageResponse>($"/cloud-saves/games/{gameId}", cancellationToken);

    /// <summary>
    /// Timestamps arrive as strings and are forwarded unchanged, so their format is whatever the
    /// caller produced.
    /// </summary>
    public Task<GamePlaySessionRecord> StartGamePlaySessionAsync(
        int gameId,
        int? releaseId,
        string? launchedExecutable,
        int? rootProcessId,
        string trackingMode,
        string startedAtClient,
        CancellationToken cancellationToken = default)
        => PostJsonAsync<GamePlaySessionRecord>($"/play-sessions/games/{gameId}/start", new
        {
            release_id = releaseId,
            launched_executable = launchedExecutable,
            root_process_id = rootProcessId,
            tracking_mode = trackingMode,
            started_at_client = startedAtClient
        }, cancellationToken, allowAuthRetry: true);

    public Task<GamePlaySessionRecord> HeartbeatGamePlaySessionAsync(
        int sessionId,
        string lastHeartbeatAtClient,
        CancellationToken cancellationToken = default)
        => PostJsonAsync<GamePlaySessionRecord>($"/play-sessions/{sessionId}/heartbeat", new
        {
            last_heartbeat_at_client = lastHeartbeatAtClient
        }, cancellationToken, allowAuthRetry: true);

    public Task<GamePlaySessionRecord> FinishGamePlaySessionAsync(
        int sessionId,
        string endedAtClient,
        string? exitReason,
        int? exitCode,
        CancellationToken cancellationToken = default)
        => PostJsonAsync<GamePlaySessionRecord>($"/play-sessions/{sessionId}/finish", new
        {
            ended_at_client = endedAtClient,
            exit_reason = exitReason,
            exit_code = exitCode
        }, cancellationToken, allowAuthRetry: true);

    public Task<GamePlayStatsRecord> GetMyGamePlayStatsAsync(int gameId, CancellationToken cancellationToken = default)
        => GetAsync<GamePlayStatsRecord>($"/play-sessions/games/{gameId}/stats/me", cancellationToken);

    public Task<PackageManifest> GetCurrentReleaseManifestAsync(int gameId, CancellationToken cancellationToken = default)
        => GetAsync<PackageManifest>($"/games/{gameId}/release-manifest", cancellationToken);

    public Task<ReleaseIntegrityInfo> GetReleaseIntegrityInfoAsync(int gameId, int releaseId, CancellationToken cancellationToken = default)
        => GetAsync<ReleaseIntegrityInfo>($"/games/{gameId}/releases/{releaseId}/integrity-info", cancellationToken);

    public Task<PackageManifest> GetReleaseManifestAsync(int gameId, int releaseId, CancellationToken cancellationToken = default)
        => GetAsync<PackageManifest>($"/games/{gameId}/releases/{releaseId}/manifest", cancellationToken);

    /// <summary>
    /// A blank manifest hash is sent as null and a non-blank one is trimmed; the chunk descriptors
    /// are serialized as given.
    /// </summary>
    public Task<ChunkContentPrepareResponse> PrepareContentChunksAsync(IReadOnlyList<ChunkContentDescriptor> chunks, string? manifestSha256 = null, CancellationToken cancellationToken = default)
        => PostJsonAsync<ChunkContentPrepareResponse>("/games/content-chunks/prepare", new
        {
            manifest_sha256 = string.IsNullOrWhiteSpace(manifestSha256) ? null : manifestSha256.Trim(),
            chunks
        }, cancellationToken, allowAuthRetry: true);

    /// <summary>
    /// The body is the already-compressed bytes, while the raw hash goes in the path and the raw
    /// size, compression name, compressed hash and compressed size go in headers, so both forms of
    /// the chunk are described with the upload.
    /// </summary>
    public async Task<ChunkContentUploadResponse> UploadContentChunkAsync(ChunkContentDescriptor descriptor, byte[] compressedChunk, CancellationToken cancellationToken = default)
    {
        return await SendHttpWithAuthRetryAsync(
            () =>
            {
                // The raw hash is escaped because it becomes a path segment.
                var request = CreateRequest(HttpMethod.Put, $"/games/content-chunks/{Uri.EscapeDataString(descriptor.RawSha256)}");
                // The same byte array is wrapped in new content on each attempt, because a sent
                // request and its content are not reused.
                request.Content = new ByteArrayContent(compressedChunk);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                request.Headers.Add("X-Raw-Size", descriptor.RawSize.ToString());
                request.Headers.Add("X-Compression", descriptor.Compression);
                request.Headers.Add("X-Compressed-Sha256", descriptor.CompressedSha256);
                request.Headers.Add("X-Compressed-Size", descriptor.CompressedSize.ToString());
                return request;
            },
            (request, ct) => _httpClient.SendAsync(request, ct),
            ReadJsonAsync<ChunkContentUploadResponse>,
            cancellationToken,
            allowAuthRetry: true).ConfigureAwait(false);
    }

    /// <summary>
    /// The manifest text travels as a JSON string field, addressed by its hash in the path.
    /// </summary>
    public Task<ChunkManifestUploadResponse> UploadContentManifestAsync(string manifestSha256, string manifestJson, CancellationToken cancellationToken = default)
        => PutJsonAsync<ChunkManifestUploadResponse>($"/games/content-manifests/{Uri.EscapeDataString(manifestSha256)}", new
        {
            manifest_json = manifestJson
        }, cancellationToken);

    public Task<PackageManifest> GetContentManifestBySha256Async(string manifestSha256, CancellationToken cancellationToken = default)
        => GetAsync<PackageManifest>($"/games/content-manifests/{Uri.EscapeDataString(manifestSha256)}", cancellationToken);

    public Task<HttpResponseMessage> StreamContentChunkAsync(string rawSha256, CancellationToken cancellationToken = default)
        => SendStreamingAsync(HttpMethod.Get, $"/games/content-chunks/{Uri.EscapeDataString(rawSha256)}", null, cancellationToken);

    public Task<List<GameReleaseHistoryItem>> GetGameReleaseHistoryAsync(int gameId, CancellationToken cancellationToken = default)
        => GetAsync<List<GameReleaseHistoryItem>>($"/games/{gameId}/releases", cancellationToken);

    public Task<List<GameReleaseCheckResult>> GetGameReleaseChecksAsync(IReadOnlyList<GameReleaseCheckRequestItem> items, CancellationToken cancellationToken = default)
        => PostJsonAsync<List<GameReleaseCheckResult>>("/games/release-checks", new { items }, cancellationToken, allowAuthRetry: true);

    /// <summary>
    /// A positive startOffset requests the rest of the file from that byte onward; see
    /// SendStreamingAsync for how the Range header is formed.
    /// </summary>
    public Task<HttpResponseMessage> StreamGameDownloadAsync(int gameId, long? startOffset = null, CancellationToken cancellationToken = default)
        => SendStreamingAsync(HttpMethod.Get, $"/games/{gameId}/download", startOffset, cancellationToken);

    public Task<HttpResponseMessage> StreamSubmissionDownloadAsync(int submissionId, long? startOffset = null, CancellationToken cancellationToken = default)
        => SendStreamingAsync(HttpMethod.Get, $"/games/submissions/{submissionId}/download", startOffset, cancellationToken);

    public Task<PlatformClientReleaseInfo> GetPlatformClientLatestAsync(CancellationToken cancellationToken = default)
        => GetAsync<PlatformClientReleaseInfo>("/platform-client/latest", cancellationToken);

    public Task<HttpResponseMessage> StreamPlatformClientDownloadAsync(long? startOffset = null, CancellationToken cancellationToken = default)
        => SendStreamingAsync(HttpMethod.Get, "/platform-client/download", startOffset, cancellationToken);

    public Task<UploadPermissionRecord> RequestUploadPermissionAsync(string gameName, string summary, CancellationToken cancellationToken = default)
        => PostJsonAsync<UploadPermissionRecord>("/upload-permissions", new
        {
            game_name = gameName,
            summary
        }, cancellationToken, allowAuthRetry: true);

    public Task<List<UploadPermissionRecord>> ListMyUploadPermissionsAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<UploadPermissionRecord>>("/upload-permissions/mine", cancellationToken);

    public Task<List<SubmissionRecord>> ListMySubmissionsAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<SubmissionRecord>>("/games/submissions/mine", cancellationToken);

    /// <summary>
    /// Null savePath and notes are sent as empty strings, and the manifest itself is not included,
    /// only its hash.
    /// </summary>
    public async Task<JsonObject> SubmitGameAsync(
        string title,
        string version,
        string description,
        string entryExecutable,
        string? savePath,
        bool allowFileModifications,
        string packageManifestJson,
        string? notes,
        CancellationToken cancellationToken = default)
    {
        // The hash covers the exact UTF-8 bytes of packageManifestJson, so any change in
        // whitespace or key order gives a different lowercase hex value.
        var packageManifestSha256 = ComputeSha256Hex(Encoding.UTF8.GetBytes(packageManifestJson));
        return await PostJsonAsync<JsonObject>("/games/chunked-submissions", new
        {
            title,
            version,
            description,
            entry_executable = entryExecutable,
            save_path = savePath ?? string.Empty,
            allow_file_modifications = allowFileModifications,
            package_manifest_sha256 = packageManifestSha256,
            notes = notes ?? string.Empty
        }, cancellationToken, allowAuthRetry: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Same manifest hashing as SubmitGameAsync; unlike notes there, a null changelog goes out as
    /// JSON null.
    /// </summary>
    public async Task<JsonObject> CreateGameReleaseChunkedAsync(
        int gameId,
        string version,
        string entryExecutable,
        string? savePath,
        bool allowFileModifications,
        string packageManifestJson,
        string? changelog,
        CancellationToken cancellationToken = default)
    {
        var packageManifestSha256 = ComputeSha256Hex(Encoding.UTF8.GetBytes(packageManifestJson));
        return await PostJsonAsync<JsonObject>($"/games/{gameId}/chunked-releases", new
        {
            version,
            entry_executable = entryExecutable,
            save_path = savePath ?? string.Empty,
            allow_file_modifications = allowFileModifications,
            package_manifest_sha256 = packageManifestSha256,
            changelog
        }, cancellationToken, allowAuthRetry: true).ConfigureAwait(false);
    }

    /// <summary>
    /// ChunkedUploadService supplies the package size and chunk count to the session-creation
    /// callback; this method fixes the task type, the file name without its directory and the extra
    /// payload forwarded as request_payload.
    /// </summary>
    public Task<UploadSessionFinalizeResponse> UploadFileToSessionAsync(
        string taskType,
        string packagePath,
        object requestPayload,
        Func<int, string, Task>? progress = null,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
    {
        return _chunkedUploadService.UploadAsync(
            (packageSizeBytes, totalChunks, ct) => CreateUploadSessionAsync(
                taskType,
                Path.GetFileName(packagePath),
                packageSizeBytes,
                totalChunks,
                requestPayload,
                ct),
            GetUploadSessionStatusAsync,
            UploadSessionChunkAsync,
            CompleteUploadSessionFileAsync,
            packagePath,
            progress,
            executionController,
            cancellationToken);
    }

    /// <summary>
    /// Uploads two files one after the other through separate upload sessions, the update package
    /// first and the full installer second, then asks the server to create a release that
    /// references both session ids. If either upload throws, no release request is made.
    /// </summary>
    public async Task<JsonObject> AdminCreatePlatformClientReleaseAsync(
        string version,
        string packagePath,
        string installerPath,
        Func<int, string, Task>? progress = null,
        TaskExecutionController? executionController = null,
        CancellationToken cancellationToken = default)
    {
        // package_kind tells apart the two sessions that share the same task type and version.
        var updateRequestPayload = new { version, package_kind = "update" };
        // The update upload's own 0–100 progress is mapped into 0–55 of the overall bar; for
        // example, 50 maps to 0 + round(27.5) = 28, because Math.Round rounds halves to even.
        var updateSession = await _chunkedUploadService.UploadAsync(
            (packageSizeBytes, totalChunks, ct) => CreateUploadSessionAsync(
                "platform_client_release",
                Path.GetFileName(packagePath),
                packageSizeBytes,
                totalChunks,
                updateRequestPayload,
                ct),
            GetUploadSessionStatusAsync,
            UploadSessionChunkAsync,
            CompleteUploadSessionFileAsync,
            packagePath,
            progress is null ? null : (percent, detail) => progress(MapUploadPhase(percent, 0, 55), detail),
            executionController,
            cancellationToken).ConfigureAwait(false);
        // The fixed progress steps are reported only when a callback was supplied.
        if (progress is not null)
        {
            await progress(55, "服务器已接收全部分块，正在创建后台任务。").ConfigureAwait(false);
        }
        var installerRequestPayload = new { version, package_kind = "installer" };
        // The installer upload fills 55–95 of the bar; its 50 percent, for example, becomes 55 +
        // round(20) = 75.
        var installerSession = await _chunkedUploadService.UploadAsync(
            (packageSizeBytes, totalChunks, ct) => CreateUploadSessionAsync(
                "platform_client_release",
                Path.GetFileName(installerPath),
                packageSizeBytes,
                totalChunks,
                installerRequestPayload,
                ct),
            GetUploadSessionStatusAsync,
            UploadSessionChunkAsync,
            CompleteUploadSessionFileAsync,
            installerPath,
            progress is null ? null : (percent, detail) => progress(MapUploadPhase(percent, 55, 95), detail),
            executionController,
            cancellationToken).ConfigureAwait(false);
        if (progress is not null)
        {
            // A fixed 98 marks both uploads as finished before the release request is sent.
            await progress(98, "平台更新包和完整安装器已上传，正在创建发布任务。").ConfigureAwait(false);
        }
        // The session ids returned by the two finalize steps tie this request to the uploaded
        // files.
        var result = await PostJsonAsync<JsonObject>(
            "/admin/platform-client/releases/from-upload-sessions",
            new
            {
                version,
                update_session_id = updateSession.SessionId,
                installer_session_id = installerSession.SessionId
            },
            cancellationToken,
            allowAuthRetry: true).ConfigureAwait(false);
        if (progress is not null)
        {
            await progress(100, "平台客户端发布任务已创建。").ConfigureAwait(false);
        }
        return result ?? new JsonObject();
    }

    /// <summary>
    /// Flattens log entries into objects with snake_case names; when there are none, no request is
    /// made and a completed task is returned.
    /// </summary>
    public Task UploadLogsAsync(ClientLogUploadPackage package, CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            session_id = package.SessionId,
            client_version = package.ClientVersion,
            logs = package.Logs.Select(item => new
            {
                timestamp = item.Timestamp,
                level = item.Level,
                event_type = item.EventType,
                message = item.Message,
                details = item.Details
            }).ToList()
        };

        if (payload.logs.Count != 0)
        {
            return PostNoContentAsync("/client-logs", payload, cancellationToken);
        }

        return Task.CompletedTask;
    }

    public Task<StatsSummary> AdminStatsSummaryAsync(CancellationToken cancellationToken = default)
        => GetAsync<StatsSummary>("/admin/stats/summary", cancellationToken);

    /// <summary>
    /// The paging values go into the query string as plain integers; the defaults fetch the first
    /// 200 batches.
    /// </summary>
    public Task<List<ClientLogBatchRecord>> AdminListClientLogBatchesAsync(
        int limit = 200,
        int offset = 0,
        CancellationToken cancellationToken = default)
        => GetAsync<List<ClientLogBatchRecord>>(
            $"/admin/client-log-batches?limit={limit}&offset={offset}",
            cancellationToken);

    public Task<ClientLogBatchDetailRecord> AdminGetClientLogBatchAsync(
        int batchId,
        CancellationToken cancellationToken = default)
        => GetAsync<ClientLogBatchDetailRecord>(
            $"/admin/client-log-batches/{batchId}",
            cancellationToken);

    /// <summary>
    /// The age cutoff is part of the path itself; the client sends no parameters.
    /// </summary>
    public Task<SimpleMessageResponse> AdminDeleteOldClientLogsAsync(
        CancellationToken cancellationToken = default)
        => DeleteAsync<SimpleMessageResponse>(
            "/admin/client-logs/older-than-30-days",
            cancellationToken);

    public Task<List<UserProfile>> AdminListUsersAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<UserProfile>>("/admin/users", cancellationToken);

    public Task<List<GameSummary>> AdminListGamesAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<GameSummary>>("/admin/games", cancellationToken);

    public Task<SimpleMessageResponse> AdminPromoteUserAsync(int userId, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>($"/admin/users/{userId}/promote", null, cancellationToken, allowAuthRetry: true);

    public Task<SimpleMessageResponse> AdminDemoteUserAsync(int userId, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>($"/admin/users/{userId}/demote", null, cancellationToken, allowAuthRetry: true);

    /// <summary>
    /// The payload is serialized as given, so its property names become the JSON field names.
    /// </summary>
    public Task<UserProfile> AdminUpdateUserAsync(int userId, object payload, CancellationToken cancellationToken = default)
        => PatchJsonAsync<UserProfile>($"/admin/users/{userId}", payload, cancellationToken);

    public Task<SimpleMessageResponse> AdminSetUserPasswordAsync(int userId, string newPassword, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>($"/admin/users/{userId}/set-password", new
        {
            new_password = newPassword
        }, cancellationToken, allowAuthRetry: true);

    public Task<SimpleMessageResponse> AdminDeleteUserAsync(int userId, CancellationToken cancellationToken = default)
        => DeleteAsync<SimpleMessageResponse>($"/admin/users/{userId}", cancellationToken);

    public Task<List<CategoryInfo>> AdminListCategoriesAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<CategoryInfo>>("/admin/categories", cancellationToken);

    public Task<CategoryInfo> AdminCreateCategoryAsync(string name, CancellationToken cancellationToken = default)
        => PostJsonAsync<CategoryInfo>("/admin/categories", new { name }, cancellationToken, allowAuthRetry: true);

    public Task<CategoryInfo> AdminUpdateCategoryAsync(int categoryId, string name, CancellationToken cancellationToken = default)
        => PatchJsonAsync<CategoryInfo>($"/admin/categories/{categoryId}", new { name }, cancellationToken);

    public Task<SimpleMessageResponse> AdminDeleteCategoryAsync(int categoryId, CancellationToken cancellationToken = default)
        => DeleteAsync<SimpleMessageResponse>($"/admin/categories/{categoryId}", cancellationToken);

    public Task<List<UploadPermissionRecord>> AdminListPendingUploadPermissionsAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<UploadPermissionRecord>>("/admin/upload-permissions/pending", cancellationToken);

    /// <summary>
    /// A blank review comment is sent as null.
    /// </summary>
    public Task<SimpleMessageResponse> AdminReviewUploadPermissionAsync(int requestId, bool approve, string? reviewComment, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>($"/admin/upload-permissions/{requestId}/review", new
        {
            approve,
            review_comment = string.IsNullOrWhiteSpace(reviewComment) ? null : reviewComment
        }, cancellationToken, allowAuthRetry: true);

    public Task<List<SubmissionRecord>> AdminListPendingSubmissionsAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<SubmissionRecord>>("/admin/submissions/pending", cancellationToken);

    public Task<SimpleMessageResponse> AdminReviewSubmissionAsync(int submissionId, bool approve, int? categoryId, string? reviewComment, CancellationToken cancellationToken = default)
        => PostJsonAsync<SimpleMessageResponse>($"/admin/submissions/{submissionId}/review", new
        {
            approve,
            category_id = categoryId,
            review_comment = string.IsNullOrWhiteSpace(reviewComment) ? null : reviewComment
        }, cancellationToken, allowAuthRetry: true);

    public Task<SimpleMessageResponse> AdminDeleteGameAsync(int gameId, CancellationToken cancellationToken = default)
        => DeleteAsync<SimpleMessageResponse>($"/admin/games/{gameId}", cancellationToken);

    public Task<List<UploadTaskRecord>> ListUploadTasksAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<UploadTaskRecord>>("/upload-tasks", cancellationToken);

    public Task<UploadTaskRecord> GetUploadTaskAsync(int taskId, CancellationToken cancellationToken = default)
        => GetAsync<UploadTaskRecord>($"/upload-tasks/{taskId}", cancellationToken);

    /// <summary>
    /// Unwraps the list of events from the pending-events envelope.
    /// </summary>
    public async Task<List<RealtimeEnvelope>> GetPendingRealtimeEventsAsync(CancellationToken cancellationToken = default)
    {
        var response = await GetAsync<RealtimePendingResponse>("/realtime/pending", cancellationToken).ConfigureAwait(false);
        return response.Events;
    }

    /// <summary>
    /// Blank ids are dropped and duplicates removed before sending, so ['a', '', 'a', 'b'] becomes
    /// ['a', 'b']; an empty result still produces a request with an empty array.
    /// </summary>
    public Task<RealtimeAckResponse> AcknowledgeRealtimeEventsAsync(IEnumerable<string> messageIds, CancellationToken cancellationToken = default)
        => PostJsonAsync<RealtimeAckResponse>("/realtime/ack", new
        {
            message_ids = messageIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToArray()
        }, cancellationToken, allowAuthRetry: true);

    /// <summary>
    /// Turns an ApiException into display text. An empty body gives the exception message, a string
    /// detail field gives that string, and an array detail gives one line per item. Anything else,
    /// including unparseable JSON, gives the raw body.
    /// </summary>
    public static string ExtractErrorMessage(ApiException exception)
    {
        if (string.IsNullOrWhiteSpace(exception.ResponseBody))
        {
            return exception.Message;
        }

        try
        {
            var node = JsonNode.Parse(exception.ResponseBody);
            // Parse returns null for the literal null, which leaves detailNode null; a body that
            // is an array or primitive makes the string indexer throw, and the catch below absorbs
            // that.
            var detailNode = node?["detail"];
            if (detailNode is JsonValue detailValue && detailValue.TryGetValue<string>(out var detailText) && !string.IsNullOrWhiteSpace(detailText))
            {
                return detailText;
            }

            if (detailNode is JsonArray detailArray)
            {
                var lines = new List<string>();
                foreach (var item in detailArray.OfType<JsonObject>())
                {
                    // A field name is the last element of the item's loc array, so {loc: ['body',
                    // 'email'], msg: 'invalid'} yields 'email: invalid'; an item with a message
                    // but no field gives the message alone, and an item without msg is skipped.
                    var field = item["loc"] is JsonArray locs && locs.Count > 0 ? locs[^1]?.ToString() ?? string.Empty : string.Empty;
                    var message = item["msg"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(field) && !string.IsNullOrWhiteSpace(message))
                    {
                        lines.Add($"{field}: {message}");
                    }
                    else if (!string.IsNullOrWhiteSpace(message))
                    {
                        lines.Add(message);
                    }
                }

                // If no item produced a line, the method falls through to the raw body.
                if (lines.Count > 0)
                {
                    return string.Join(Environment.NewLine, lines);
                }
            }
        }
        catch
        {
        }

        // Reached for shapes that match neither case and for parse failures alike.
        return exception.ResponseBody;
    }

    /// <summary>
    /// The GET, DELETE, PATCH and PUT helpers always allow the refresh retry; only PostJsonAsync
    /// lets a caller turn it off.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        return await SendHttpWithAuthRetryAsync(
            () => CreateRequest(HttpMethod.Get, path),
            (request, ct) => _httpClient.SendAsync(request, ct),
            ReadJsonAsync<T>,
            cancellationToken,
            allowAuthRetry: true).ConfigureAwait(false);
    }

    private async Task<T> DeleteAsync<T>(string path, CancellationToken cancellationToken)
    {
        return await SendHttpWithAuthRetryAsync(
            () => CreateRequest(HttpMethod.Delete, path),
            (request, ct) => _httpClient.SendAsync(request, ct),
            ReadJsonAsync<T>,
            cancellationToken,
            allowAuthRetry: true).ConfigureAwait(false);
    }

    private async Task<T> PostJsonAsync<T>(string path, object? payload, CancellationToken cancellationToken, bool allowAuthRetry = true)
    {
        return await SendJsonAsync<T>(HttpMethod.Post, path, payload, cancellationToken, allowAuthRetry).ConfigureAwait(false);
    }

    private async Task<T> PatchJsonAsync<T>(string path, object? payload, CancellationToken cancellationToken)
    {
        return await SendJsonAsync<T>(new HttpMethod("PATCH"), path, payload, cancellationToken, allowAuthRetry: true).ConfigureAwait(false);
    }

    private async Task<T> PutJsonAsync<T>(string path, object? payload, CancellationToken cancellationToken)
    {
        return await SendJsonAsync<T>(HttpMethod.Put, path, payload, cancellationToken, allowAuthRetry: true).ConfigureAwait(false);
    }

    /// <summary>
    /// The handler returns 0 only to fit the generic retry helper; on success the response body is
    /// never read.
    /// </summary>
    private async Task PostNoContentAsync(string path, object? payload, CancellationToken cancellationToken)
    {
        await SendHttpWithAuthRetryAsync(
            () =>
            {
                var request = CreateRequest(HttpMethod.Post, path);
                request.Content = CreateJsonContent(payload);
                return request;
            },
            (request, ct) => _httpClient.SendAsync(request, ct),
            async (response, ct) =>
            {
                await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                return 0;
            },
            cancellationToken,
            allowAuthRetry: true).ConfigureAwait(false);
    }

    /// <summary>
    /// The factory creates new content from the payload on every attempt, so a retried request
    /// serializes the payload again.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object? payload, CancellationToken cancellationToken, bool allowAuthRetry = true)
    {
        return await SendHttpWithAuthRetryAsync(
            () =>
            {
                var request = CreateRequest(method, path);
                request.Content = CreateJsonContent(payload);
                return request;
            },
            (request, ct) => _httpClient.SendAsync(request, ct),
            ReadJsonAsync<T>,
            cancellationToken,
            allowAuthRetry).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the streaming client with ResponseHeadersRead, so the task completes once headers
    /// arrive and the body is left unread in the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendStreamingAsync(HttpMethod method, string path, long? startOffset, CancellationToken cancellationToken)
    {
        return await SendHttpWithAuthRetryAsync(
            () =>
            {
                var request = CreateRequest(method, path);
                // A null, zero or negative offset omits Range and requests the whole resource; an
                // offset of 1000 sends 'Range: bytes=1000-'.
                if (startOffset.HasValue && startOffset.Value > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(startOffset.Value, null);
                }
                return request;
            },
            (request, ct) => _streamingHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct),
            async (response, ct) =>
            {
                // A failure status is read and thrown as ApiException, and the retry helper then
                // disposes the response; on success the open response goes to the caller.
                await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                return response;
            },
            cancellationToken,
            allowAuthRetry: true).ConfigureAwait(false);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        // Plain concatenation: the path must begin with '/' and already contain its query string
        // and escaping.
        var request = new HttpRequestMessage(method, BaseUrl + path);
        // Every request carries the same fixed product token and version as its User-Agent.
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("TorraVanGamePlatformClient", "1.1.3.2"));
        // AccessToken is read when the request is built, so a request rebuilt after a refresh
        // carries the new token.
        if (!string.IsNullOrWhiteSpace(AccessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        }
        return request;
    }

    /// <summary>
    /// The server is told a fixed chunk size of 1048576 bytes (1 MiB).
    /// </summary>
    private Task<UploadSessionCreateResponse> CreateUploadSessionAsync(
        string taskType,
        string packageOriginalName,
        long packageSizeBytes,
        int totalChunks,
        object requestPayload,
        CancellationToken cancellationToken)
        => PostJsonAsync<UploadSessionCreateResponse>("/games/upload-sessions", new
        {
            task_type = taskType,
            package_original_name = packageOriginalName,
            package_size_bytes = packageSizeBytes,
            chunk_size_bytes = 1048576,
            total_chunks = totalChunks,
            request_payload = requestPayload
        }, cancellationToken, allowAuthRetry: true);

    private Task<UploadSessionStatusResponse> GetUploadSessionStatusAsync(string sessionId, CancellationToken cancellationToken)
        => GetAsync<UploadSessionStatusResponse>($"/games/upload-sessions/{sessionId}", cancellationToken);

    /// <summary>
    /// Each chunk is sent raw, with its index in the path and its SHA-256 in a header; the upload
    /// service supplies the index, bytes and hash.
    /// </summary>
    private async Task<UploadSessionChunkResponse> UploadSessionChunkAsync(
        string sessionId,
        int chunkIndex,
        byte[] chunk,
        string chunkSha256,
        CancellationToken cancellationToken)
    {
        return await SendHttpWithAuthRetryAsync(
            () =>
            {
                var request = CreateRequest(HttpMethod.Put, $"/games/upload-sessions/{sessionId}/chunks/{chunkIndex}");
                request.Content = new ByteArrayContent(chunk);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                request.Headers.Add("X-Chunk-Sha256", chunkSha256);
                return request;
            },
            (request, ct) => _httpClient.SendAsync(request, ct),
            ReadJsonAsync<UploadSessionChunkResponse>,
            cancellationToken,
            allowAuthRetry: true).ConfigureAwait(false);
    }

    private Task<JsonObject> CompleteUploadSessionAsync(string sessionId, CancellationToken cancellationToken)
        => PostJsonAsync<JsonObject>("/games/upload-sessions/complete", new
        {
            session_id = sessionId
        }, cancellationToken, allowAuthRetry: true);

    /// <summary>
    /// Finalizes a session after its chunks are uploaded; this response is what
    /// UploadFileToSessionAsync returns, and it is where the platform release upload takes its
    /// session ids from.
    /// </summary>
    private Task<UploadSessionFinalizeResponse> CompleteUploadSessionFileAsync(string sessionId, CancellationToken cancellationToken)
        => PostJsonAsync<UploadSessionFinalizeResponse>("/games/upload-sessions/complete-file", new
        {
            session_id = sessionId
        }, cancellationToken, allowAuthRetry: true);

    /// <summary>
    /// Maps a 0–100 sub-progress into the start–end slice of an overall bar after clamping; percent
    /// 120 with 55–95 clamps to 100 and gives 95, and percent -5 gives 55.
    /// </summary>
    private static int MapUploadPhase(int percent, int start, int end)
        => start + (int)Math.Round((end - start) * Math.Clamp(percent, 0, 100) / 100d);

    /// <summary>
    /// Both clients are built the same way, but each has its own handler and therefore its own
    /// connection pool.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        // Caps concurrent connections per host at 16 for this client.
        return new HttpClient(new HttpClientHandler
        {
            MaxConnectionsPerServer = 16
        })
        {
            // Allows up to ten minutes per send instead of the default 100 seconds.
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    /// <summary>
    /// A success response is deserialized straight from the stream; a body that yields null, such
    /// as the literal null, throws InvalidOperationException, so callers never receive a null
    /// result.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("服务端返回了空响应。");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The error body is read as text and carried by ApiException; a blank body falls back to
        // the reason phrase, and a missing reason phrase falls back to a fixed message.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        throw new ApiException(response.StatusCode, string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase ?? "请求失败。" : body);
    }

    private static HttpContent CreateJsonContent(object? payload)
    {
        // A null payload gives an empty body rather than JSON null; body-less POSTs such as
        // follow, promote and demote rely on this.
        if (payload is null)
        {
            return new StringContent(string.Empty);
        }

        // Default serializer options are used, so the anonymous types' snake_case property names
        // go out exactly as written.
        var json = JsonSerializer.Serialize(payload);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Produces lowercase hex, 64 characters for a SHA-256 digest.
    /// </summary>
    private static string ComputeSha256Hex(byte[] payload)
        => Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();

    /// <summary>
    /// Runs at most two attempts. It takes a request factory rather than a request because a sent
    /// HttpRequestMessage cannot be sent again, and rebuilding also picks up a refreshed
    /// AccessToken.
    /// </summary>
    private async Task<T> SendHttpWithAuthRetryAsync<T>(
        Func<HttpRequestMessage> requestFactory,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> sendAsync,
        Func<HttpResponseMessage, CancellationToken, Task<T>> handleResponseAsync,
        CancellationToken cancellationToken,
        bool allowAuthRetry = true)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Only the first attempt may trigger a refresh, so a second 401 goes to the response
            // handler and becomes ApiException.
            var shouldRetryUnauthorized = allowAuthRetry && attempt == 0;

            using var request = requestFactory();
            var response = await sendAsync(request, cancellationToken).ConfigureAwait(false);

            // If the handler returns false or none is set, execution falls through and the 401 is
            // handled like any other failure.
            if (shouldRetryUnauthorized && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                try
                {
                    var refreshed = await TryRefreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                    if (refreshed)
                    {
                        // The 401 response is released before looping, and the using on request
                        // disposes the old request when this iteration ends.
                        response.Dispose();
                        continue;
                    }
                }
                catch
                {
                    // If the refresh handler throws, the 401 response is released and the
                    // handler's exception propagates.
                    response.Dispose();
                    throw;
                }
            }

            try
            {
                var result = await handleResponseAsync(response, cancellationToken).ConfigureAwait(false);
                // Streaming handlers return the response itself, which stays open so its body can
                // be read; the caller is then responsible for disposing it.
                if (result is HttpResponseMessage)
                {
                    return result;
                }

                // Any other result has already been fully read, so the response can be released
                // here.
                response.Dispose();
                return result;
            }
            catch
            {
                // Whether the handler threw ApiException or a deserialization error, the response
                // is released before the exception is rethrown.
                response.Dispose();
                throw;
            }
        }

        throw new InvalidOperationException("请求重试失败。");
    }

    private async Task<bool> TryRefreshAccessTokenAsync(CancellationToken cancellationToken)
    {
        // The field is copied to a local so the null check and the call use the same delegate even
        // if the handler is replaced in between.
        var handler = _accessTokenRefreshHandler;
        if (handler is null)
        {
            return false;
        }

        return await handler(cancellationToken).ConfigureAwait(false);
    }
}
