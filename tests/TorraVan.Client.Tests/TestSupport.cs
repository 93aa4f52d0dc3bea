/*
 * TempDirectory creates a uniquely named folder under the temp path on construction, builds paths
 * inside it, writes files along with their parent folders, and deletes the folder recursively on
 * dispose. GamePublisher sets up an admin and an approved developer on the first DeveloperAsync
 * call. PublishAsync then packs a folder into a .7z archive, uploads it in chunks, submits it as a
 * new game or a release, and has the admin approve it.
 */
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;

namespace TorraVan.Client.Tests;

internal sealed class TempDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tv-test-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// With no parts this yields Path itself.
    /// </summary>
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
            // An IOException, such as from a file still open, is ignored and leaves the folder
            // behind; other exceptions propagate.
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
        // This is one-time setup per instance. Later calls return the stored DeveloperId, which
        // stays 0 until the setup runs.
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
        // The archive is written next to the source folder and holds only the title subfolder:
        // source temp/src gives temp/src.7z.
        new SevenZipService().CreateArchive(source + ".7z", source, new[] { title });
        var manifest = await new ChunkedContentUploadService().UploadPackageContentAsync(_developer!, source + ".7z");
        _ = gameId is int id
            ? await _developer!.CreateGameReleaseChunkedAsync(id, version, entry, "saves", false, manifest, "v" + version)
            : await _developer!.SubmitGameAsync(title, version, title + " is a small test game.", entry, "saves", false, manifest, null);
        var categoryId = gameId is null ? (await _admin!.AdminCreateCategoryAsync(category ?? title + version)).Id : (int?)null;
        // Single throws unless exactly one pending submission has this title, so titles must be
        // unique on the shared server.
        var submission = (await _admin!.AdminListPendingSubmissionsAsync()).Single(item => item.Title == title);
        await _admin.AdminReviewSubmissionAsync(submission.Id, true, categoryId, null);
        // The game id is read back from the developer's own submissions after approval; Value
        // throws if no id was assigned.
        return (await _developer.ListMySubmissionsAsync()).First(item => item.Id == submission.Id).GameId!.Value;
    }
}
