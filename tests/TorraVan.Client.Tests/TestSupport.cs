using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// A tiny HTTP server on 127.0.0.1 for driving ApiClient; the handler answers each request.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerContext, Task> _handler;

    public LocalHttpServer(Func<HttpListenerContext, Task> handler)
    {
        _handler = handler;
        var port = LocalHttpServer.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        BaseUrl = $"http://127.0.0.1:{port}/api/v1";
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public ConcurrentQueue<string> Log { get; } = new();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                var request = context.Request;
                Log.Enqueue($"{request.HttpMethod} {request.Url!.AbsolutePath} auth={request.Headers["Authorization"]} range={request.Headers["Range"]}");
                try
                {
                    await _handler(context).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await SendAsync(context.Response, 500, Encoding.UTF8.GetBytes(ex.ToString())).ConfigureAwait(false);
                }
                finally
                {
                    context.Response.Close();
                }
            });
        }
    }

    public static async Task SendAsync(HttpListenerResponse response, int status, byte[] body, string contentType = "application/octet-stream")
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
    }

    public static Task JsonAsync(HttpListenerResponse response, object value, int status = 200)
        => SendAsync(response, status, Encoding.UTF8.GetBytes(value as string ?? JsonSerializer.Serialize(value)), "application/json");

    public static byte[] ReadBody(HttpListenerRequest request)
    {
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        return buffer.ToArray();
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// In-memory content store answering the chunk, manifest and release routes the upload, install,
/// integrity and repair services call, checking every hash it receives.
/// </summary>
internal sealed class ContentServer : IDisposable
{
    public const int GameId = 7;
    public const int ReleaseId = 70;

    public ContentServer() => Server = new LocalHttpServer(HandleAsync);

    public LocalHttpServer Server { get; }

    public ConcurrentDictionary<string, byte[]> Chunks { get; } = new();

    public ConcurrentDictionary<string, string> Manifests { get; } = new();

    public string ReleaseManifestSha256 { get; set; } = string.Empty;

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.Substring("/api/v1".Length);
        var last = path.Substring(path.LastIndexOf('/') + 1);
        if (request.HttpMethod == "POST" && path == "/games/content-chunks/prepare")
        {
            var body = JsonNode.Parse(ReadText(request))!;
            var missing = body["chunks"]!.AsArray().Select(item => (string)item!["raw_sha256"]!).Where(sha => !Chunks.ContainsKey(sha)).ToList();
            await LocalHttpServer.JsonAsync(context.Response, new { missing_chunks = missing, manifest_upload_required = !Manifests.ContainsKey((string)body["manifest_sha256"]!) });
        }
        else if (request.HttpMethod == "PUT" && path.StartsWith("/games/content-chunks/"))
        {
            var gzip = LocalHttpServer.ReadBody(request);
            if (Hex(gzip) != request.Headers["X-Compressed-Sha256"] || Hex(Gunzip(gzip)) != last)
            {
                await LocalHttpServer.JsonAsync(context.Response, new { detail = "chunk hash mismatch" }, 400);
                return;
            }

            Chunks[last] = gzip;
            await LocalHttpServer.JsonAsync(context.Response, new { raw_sha256 = last });
        }
        else if (request.HttpMethod == "PUT" && path.StartsWith("/games/content-manifests/"))
        {
            var manifestJson = (string)JsonNode.Parse(ReadText(request))!["manifest_json"]!;
            Assert.Equal(last, Hex(Encoding.UTF8.GetBytes(manifestJson)));
            Manifests[last] = manifestJson;
            await LocalHttpServer.JsonAsync(context.Response, new { manifest_sha256 = last });
        }
        else if (request.HttpMethod == "GET" && path.StartsWith("/games/content-chunks/") && Chunks.TryGetValue(last, out var chunk))
        {
            await LocalHttpServer.SendAsync(context.Response, 200, chunk);
        }
        else if (path == $"/games/{GameId}/releases/{ReleaseId}/manifest")
        {
            await LocalHttpServer.JsonAsync(context.Response, Manifests[ReleaseManifestSha256]);
        }
        else if (path == $"/games/{GameId}/releases/{ReleaseId}/integrity-info")
        {
            await LocalHttpServer.JsonAsync(context.Response, new { game_id = GameId, release_id = ReleaseId, version = "1.0.0.1", allow_file_modifications = false, package_manifest_sha256 = ReleaseManifestSha256 });
        }
        else
        {
            await LocalHttpServer.JsonAsync(context.Response, new { detail = "未找到" }, 404);
        }
    }

    public static string Hex(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();

    public static byte[] Gunzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        {
            gzip.CopyTo(output);
        }

        return output.ToArray();
    }

    private static string ReadText(HttpListenerRequest request) => Encoding.UTF8.GetString(LocalHttpServer.ReadBody(request));

    public void Dispose() => Server.Dispose();
}

internal sealed class TempDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tv-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Combine(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

    public string WriteFile(byte[] content, params string[] parts)
    {
        var file = Combine(parts);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
        return file;
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Path, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// A developer on the platform stand-in, given upload permission by the admin on first use, who publishes
/// game folders that the admin approves.
/// </summary>
internal sealed class GamePublisher
{
    private readonly PlatformServerFixture _server;
    private readonly string _developerName;
    private ApiClient? _admin;
    private ApiClient? _developer;

    public GamePublisher(PlatformServerFixture server, string developerName) => (_server, _developerName) = (server, developerName);

    public int DeveloperId { get; private set; }

    public async Task<int> DeveloperAsync()
    {
        if (_developer is null)
        {
            _admin = (await _server.UserAsync(PlatformServerFixture.AdminName)).Api;
            var (developer, auth) = await _server.UserAsync(_developerName);
            await _admin.AdminReviewUploadPermissionAsync((await developer.RequestUploadPermissionAsync(_developerName, "a small test game folder")).Id, true, null);
            (_developer, DeveloperId) = (developer, auth.User.Id);
        }

        return DeveloperId;
    }

    /// <summary>Packs folder "title" in "source", uploads it, submits it as a new game (in a new category) or a release of gameId, approves it; returns the game id.</summary>
    public async Task<int> PublishAsync(string source, string title, string version, string entry, string? category = null, int? gameId = null)
    {
        await DeveloperAsync();
        new SevenZipService().CreateArchive(source + ".7z", source, new[] { title });
        var manifest = await new ChunkedContentUploadService().UploadPackageContentAsync(_developer!, source + ".7z");
        _ = gameId is int id
            ? await _developer!.CreateGameReleaseChunkedAsync(id, version, entry, "saves", false, manifest, "v" + version)
            : await _developer!.SubmitGameAsync(title, version, title + " is a small test game.", entry, "saves", false, manifest, null);
        var categoryId = gameId is null ? (await _admin!.AdminCreateCategoryAsync(category ?? title + version)).Id : (int?)null;
        var submission = (await _admin!.AdminListPendingSubmissionsAsync()).Single(item => item.Title == title);
        await _admin.AdminReviewSubmissionAsync(submission.Id, true, categoryId, null);
        return (await _developer.ListMySubmissionsAsync()).First(item => item.Id == submission.Id).GameId!.Value;
    }
}
