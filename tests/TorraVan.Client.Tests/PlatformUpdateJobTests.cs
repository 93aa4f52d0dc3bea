using System.Text.Json;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.PlatformUpdate;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// Platform self-update against the platform stand-in, joined as the admin dashboard and ClientController
/// join it: the admin publishes a client folder (update package + NSIS installer), an older client hears
/// of it, finds it newer, and the update package is downloaded (resumed), checked and unpacked.
/// </summary>
[Collection("platform")]
public sealed class PlatformUpdateJobTests : IDisposable
{
    private readonly PlatformServerFixture _server;
    private readonly TempDirectory _temp = new();

    public PlatformUpdateJobTests(PlatformServerFixture server) => _server = server;

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task PublishedRelease_ReachesOlderClients_AndItsPackageIsDownloadedCheckedAndUnpacked()
    {
        var admin = (await _server.UserAsync(PlatformServerFixture.AdminName)).Api;
        var user = (await _server.UserAsync("pu" + Guid.NewGuid().ToString("N").Substring(0, 8))).Api;
        var source = Directory.CreateDirectory(_temp.Combine("app")).FullName;
        File.Copy(RuntimeInfo.BundledPath("zenrobex.exe"), Path.Combine(source, "zenrobex.exe"));
        _temp.WriteFile(new byte[] { 1, 2, 3 }, "app", "data", "settings.bin");
        var package = new PlatformClientPackageBuilder(null, _temp.Combine("out")).BuildFromDirectory(source);
        var installer = new InstallerPackageBuilder(null, _temp.Combine("out")).BuildFromDirectory(source, package.Version);
        await admin.AdminCreatePlatformClientReleaseAsync(package.Version, package.ArchivePath, installer);

        var announced = (await user.GetPendingRealtimeEventsAsync()).Single(item => item.Type == "platform_client_release_published");
        Assert.Equal(package.Version, JsonSerializer.Deserialize<PlatformClientReleasePublishedEvent>(JsonSerializer.Serialize(announced.Payload))!.Version);
        var service = new PlatformUpdateService(stagingRootOverride: _temp.Combine("staging"));
        Assert.Null(await service.CheckForUpdateAsync(user, package.Version));
        var release = await service.CheckForUpdateAsync(user, "0.0.0.1");
        Assert.Equal(package.Version, release!.Version);

        // A download broken off halfway goes on from its partial file. The test host is not
        // zenrobex.exe, so the service stops short of starting the updater.
        var archive = File.ReadAllBytes(package.ArchivePath);
        _temp.WriteFile(archive.Take(archive.Length / 2).ToArray(), "staging", package.Version, "update.7z");
        var phases = new List<string>();
        var stopped = await Assert.ThrowsAsync<InvalidDataException>(() => service.PrepareAndLaunchUpdaterAsync(user, release, (phase, percent, _) => phases.Add($"{phase} {percent}")));
        Assert.StartsWith("平台更新包中缺少", stopped.Message);
        Assert.Equal($"platform_download {archive.Length / 2 * 100L / archive.Length}", phases[1]);
        Assert.Contains("platform_verify 100", phases);
        var unpacked = _temp.Combine("staging", package.Version, "files");
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "zenrobex.exe")), File.ReadAllBytes(Path.Combine(unpacked, "zenrobex.exe")));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(unpacked, "data", "settings.bin")));
    }
}
