using System.Text.Json;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.CloudSaves;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.Integrity;
using Xunit;

namespace TorraVan.Client.Tests;

public sealed class GameContentTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    private readonly ContentServer _server = new();
    private readonly ApiClient _api;
    private readonly byte[] _bigFile = Enumerable.Range(0, 2_500_000).Select(i => (byte)(i % 251)).ToArray();

    public GameContentTests() => _api = new ApiClient(_server.Server.BaseUrl);

    public void Dispose()
    {
        _api.Dispose();
        _server.Dispose();
        _temp.Dispose();
    }

    /// <summary>
    /// Packs a game folder "Demo" into a 7z and uploads it as manifest plus content chunks.
    /// </summary>
    private async Task<string> UploadGameFolderAsync()
    {
        _temp.WriteFile(new byte[] { 0x4D, 0x5A, 1 }, "src", "Demo", "Demo.exe");
        _temp.WriteFile(_bigFile, "src", "Demo", "data", "level.bin");
        _temp.WriteFile(new byte[0], "src", "Demo", "data", "empty.dat");
        _temp.WriteFile(new byte[] { 9 }, "src", "Demo", "saves", "slot1.sav");
        var archive = _temp.Combine("Demo.7z");
        new SevenZipService().CreateArchive(archive, _temp.Combine("src"), new[] { "Demo" });
        return await new ChunkedContentUploadService().UploadPackageContentAsync(_api, archive);
    }

    [Fact]
    public async Task ChunkedFolderUpload_SendsManifestAndEachUniqueChunkOnce_ThenReusesThem()
    {
        var manifestJson = await UploadGameFolderAsync();

        var manifest = JsonSerializer.Deserialize<PackageManifest>(manifestJson)!;
        var level = manifest.Files.Single(file => file.Path == "data\\level.bin");
        Assert.Equal(("Demo", 4, 3), (manifest.RootDirectory, manifest.Files.Count, level.Chunks.Count));
        Assert.Equal(_bigFile, level.Chunks.SelectMany(chunk => ContentServer.Gunzip(_server.Chunks[chunk.RawSha256])).ToArray());
        Assert.Equal(manifestJson, _server.Manifests.Values.Single());
        var chunkPuts = _server.Server.Log.Count(line => line.StartsWith("PUT /api/v1/games/content-chunks/"));
        Assert.Equal(_server.Chunks.Count, chunkPuts);

        var report = new UploadPackageInspector().InspectUploadPackage(_temp.Combine("Demo.7z"));
        Assert.Equal(("Demo", 4, 2, "Demo.exe"), (report.RootDirectory, report.FileCount, report.DirectoryCount, report.Executables.Single()));

        // A second upload of the same content finds every chunk on the server; only the new
        // manifest (another generated_at) is sent.
        await UploadGameFolderAsync();
        Assert.Equal(chunkPuts, _server.Server.Log.Count(line => line.StartsWith("PUT /api/v1/games/content-chunks/")));
        Assert.Equal(2, _server.Manifests.Count);
    }

    [Fact]
    public async Task InstalledGame_VerifiesClean_ChangedFileIsFound_AndRepairRestoresIt()
    {
        var manifestJson = await UploadGameFolderAsync();
        _server.ReleaseManifestSha256 = _server.Manifests.Keys.Single();
        var release = new ReleaseInfo
        {
            GameId = ContentServer.GameId, ReleaseId = ContentServer.ReleaseId, Title = "Demo", Version = "1.0.0.1",
            EntryExecutable = "Demo.exe", SavePath = "saves", PackageManifestSha256 = _server.ReleaseManifestSha256,
        };
        var library = _temp.Combine("library");
        var phases = new HashSet<string>();

        var record = (await new GameInstallationService().InstallGameAsync(_api, library, new GameSummary { Id = ContentServer.GameId, Title = "Demo" }, release, (phase, _, _) => phases.Add(phase))).Record;

        Assert.Equal(_bigFile, File.ReadAllBytes(Path.Combine(library, "Demo", "data", "level.bin")));
        Assert.Equal(Path.Combine(library, "Demo", "Demo.exe"), record.ExecutablePath);
        Assert.Equal(ContentServer.ReleaseId, new LibraryIndexService().LoadLibraryIndex(library)[ContentServer.GameId].ReleaseId);
        Assert.Superset(new HashSet<string> { "download", "replace" }, phases);

        var integrity = new GameIntegrityService();
        Assert.True((await integrity.VerifyInstalledGameAsync(_api, record)).IsClean);

        var levelPath = Path.Combine(library, "Demo", "data", "level.bin");
        var damaged = (byte[])_bigFile.Clone();
        damaged[1_500_000] ^= 0xFF;
        File.WriteAllBytes(levelPath, damaged);
        File.Delete(Path.Combine(library, "Demo", "Demo.exe"));

        var context = await integrity.LoadReleaseContextAsync(_api, record);
        var result = await integrity.VerifyAgainstContextAsync(record, context);
        Assert.Equal(GameIntegrityVerificationStatus.IssuesFound, result.Status);
        Assert.Equal(new[] { "Demo.exe:missing", "data\\level.bin:hash_mismatch" }, result.Issues.Select(issue => issue.RelativePath + ":" + issue.Kind).OrderBy(text => text, StringComparer.Ordinal));

        var repair = await new GameIntegrityRepairService().RepairIssuesAsync(_api, record, context, result);

        Assert.True(repair.Succeeded, repair.Message);
        Assert.Equal(2, repair.TargetFileCount);
        Assert.Equal(_bigFile, File.ReadAllBytes(levelPath));

        new GameInstallationService().RemoveInstalledGame(library, record, keepSaves: true);
        Assert.Equal(new[] { Path.Combine(library, "Demo", "saves") }, Directory.GetDirectories(Path.Combine(library, "Demo")));
        Assert.Empty(new LibraryIndexService().LoadLibraryIndex(library));
    }

    [Fact]
    public void CloudSaveArchive_RoundTripsThrough7z_WithTheSameContentHash()
    {
        _temp.WriteFile(new byte[] { 1, 2, 3 }, "game", "存档", "slot1.sav");
        _temp.WriteFile(new byte[] { 4 }, "game", "存档", "sub", "meta.json");
        var record = new InstalledGameRecord { GameId = 9, InstallDir = _temp.Combine("game"), SavePath = "存档" };
        var saveTarget = SavePathResolver.ResolveSaveTarget(record)!;
        var hashes = new SaveContentHashService();
        var archives = new CloudSaveArchiveService();

        var archive = archives.CreateArchive(record, saveTarget);
        var extracted = archives.ExtractArchive(archive, record, _temp.Combine("extract"), null);

        Assert.Equal(new[] { archive }, Directory.GetFiles(Path.GetDirectoryName(archive)!));
        Assert.Equal(_temp.Combine("extract", "存档"), extracted);
        Assert.Equal(hashes.Compute(saveTarget), hashes.Compute(extracted));
        File.WriteAllBytes(Path.Combine(extracted, "slot1.sav"), new byte[] { 1, 2, 4 });
        Assert.NotEqual(hashes.Compute(saveTarget), hashes.Compute(extracted));
        Assert.Null(hashes.Compute(_temp.Combine("game", "missing")));
        Directory.Delete(Path.GetDirectoryName(archive)!, true);
    }
}
