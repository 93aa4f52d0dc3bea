using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Utilities;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.WinForms;
using Xunit;

namespace TorraVan.Client.Tests;

public sealed class ClientServicesTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "tv-svc-tests-" + Guid.NewGuid().ToString("N"));

    public ClientServicesTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private static InstalledGameRecord Record(int id, string installDir) => new()
    {
        GameId = id,
        ReleaseId = id * 10,
        Title = "游戏" + id,
        Version = "1.0.0." + id,
        EntryExecutable = "game.exe",
        InstallDir = installDir,
        ExecutablePath = Path.Combine(installDir, "game.exe"),
        SavePath = "saves",
        PackageSha256 = "ab" + id,
        InstalledAt = "2026-01-01T00:00:00Z"
    };

    [Fact]
    public void LibraryIndex_RoundTripsRecordsAndRemoves()
    {
        var library = GameLibraryService.EnsureLibraryPath(Path.Combine(_root, "lib"));
        var service = new LibraryIndexService();
        Assert.Empty(service.LoadLibraryIndex(library));

        service.SaveRecord(library, Record(3, Path.Combine(library, "g3")));
        service.SaveRecord(library, Record(1, Path.Combine(library, "g1")));
        var loaded = new LibraryIndexService().LoadLibraryIndex(library);

        Assert.Equal(new[] { 1, 3 }, loaded.Keys.OrderBy(id => id));
        var record = loaded[3];
        Assert.Equal("游戏3", record.Title);
        Assert.Equal(30, record.ReleaseId);
        Assert.Equal("1.0.0.3", record.Version);
        Assert.Equal("saves", record.SavePath);
        Assert.Equal(Path.Combine(library, "g3", "game.exe"), record.ExecutablePath);
        Assert.True(File.Exists(Path.Combine(library, LibraryIndexService.IndexFileName)));

        service.RemoveRecord(library, 1);
        Assert.Equal(new[] { 3 }, service.LoadLibraryIndex(library).Keys);
    }

    [Fact]
    public void LibraryIndex_MigrationMovesGameFoldersAndIndex()
    {
        var oldLibrary = GameLibraryService.EnsureLibraryPath(Path.Combine(_root, "old"));
        var newLibrary = Path.Combine(_root, "new");
        Directory.CreateDirectory(Path.Combine(oldLibrary, "g5"));
        File.WriteAllText(Path.Combine(oldLibrary, "g5", "game.exe"), "x");
        var service = new LibraryIndexService();
        service.SaveRecord(oldLibrary, Record(5, Path.Combine(oldLibrary, "g5")));
        var reports = new List<int>();

        var migrated = service.MigrateLibraryStorage(oldLibrary, newLibrary, (percent, _) => reports.Add(percent));

        var moved = Path.Combine(Path.GetFullPath(newLibrary), "g5");
        Assert.Equal(moved, migrated[5].InstallDir);
        Assert.Equal(Path.Combine(moved, "game.exe"), migrated[5].ExecutablePath);
        Assert.True(File.Exists(Path.Combine(moved, "game.exe")));
        Assert.False(Directory.Exists(Path.Combine(oldLibrary, "g5")));
        Assert.False(File.Exists(LibraryIndexService.GetIndexPath(oldLibrary)));
        Assert.Equal(moved, service.LoadLibraryIndex(newLibrary)[5].InstallDir);
        Assert.Equal(100, reports.Last());
    }

    [Fact]
    public void ActivationCommands_ParseBothLinkFormsAndRejectBadInput()
    {
        Assert.True(ClientActivationCommands.TryParseLaunchGameCommand(ClientActivationCommands.BuildLaunchGameCommand(12), out var launchId));
        Assert.Equal(12, launchId);
        Assert.True(ClientActivationCommands.TryParseOpenGameDetailCommand(ClientActivationCommands.BuildOpenGameDetailCommand(7), out var detailId));
        Assert.Equal(7, detailId);

        Assert.True(ClientActivationCommands.TryParseLaunchGameCommand("torravan://launch-game/42", out launchId));
        Assert.Equal(42, launchId);
        Assert.True(ClientActivationCommands.TryParseOpenGameDetailCommand(" TORRAVAN://Game-Detail/9/ ", out detailId));
        Assert.Equal(9, detailId);
        Assert.True(ClientActivationCommands.TryParseLaunchGameCommand("--launch-game 5", out launchId));
        Assert.Equal(5, launchId);

        foreach (var bad in new[] { "", "show-main-window", "background-activation", "torravan://launch-game/0", "torravan://launch-game/-3",
                     "torravan://launch-game/abc", "torravan://launch-game", "http://launch-game/5", "torravan://game-detail/5", "--launch-game x" })
        {
            Assert.False(ClientActivationCommands.TryParseLaunchGameCommand(bad, out _), bad);
        }

        Assert.False(ClientActivationCommands.TryParseOpenGameDetailCommand("torravan://launch-game/5", out _));
    }

    [Fact]
    public void VersionHelper_ComparesNumericallyAndNormalisesToFourParts()
    {
        Assert.True(VersionHelper.Compare("1.1.4.0", "1.1.3.2") > 0);
        Assert.True(VersionHelper.Compare("1.10.0.0", "1.9.9.9") > 0);
        Assert.True(VersionHelper.Compare("0.2.0.1", "0.2.0.10") < 0);
        Assert.Equal(0, VersionHelper.Compare("1.2", "1.2.0.0"));
        Assert.True(VersionHelper.Compare("not-a-version", "0.0.0.1") < 0);
        Assert.Equal("1.1.3.2", VersionHelper.Parse("1.1.3.2+abcdef").ToString(4));
        Assert.Equal("2.0.0.0", VersionHelper.Parse("2").ToString(4));
        Assert.Throws<FormatException>(() => VersionHelper.Parse("abc"));

        Assert.True(ValidationRules.IsValidVersion("0.2.0.1"));
        Assert.False(ValidationRules.IsValidVersion("1.2.3"));
        Assert.False(ValidationRules.IsValidVersion("1.2.3.x"));
    }

    [Fact]
    public void InstallerBuilder_ProducesWindowsExecutableWithMakensis()
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "publish")).FullName;
        File.WriteAllBytes(Path.Combine(source, "zenrobex.exe"), new byte[] { 0x4D, 0x5A, 1, 2, 3 });
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "data.txt"), "数据");
        var messages = new List<string>();

        var installer = new InstallerPackageBuilder(null, Path.Combine(_root, "out")).BuildFromDirectory(source, "1.2.3.4", messages.Add);

        Assert.Equal(".exe", Path.GetExtension(installer));
        var bytes = File.ReadAllBytes(installer);
        Assert.True(bytes.Length > 1024);
        Assert.Equal((byte)'M', bytes[0]);
        Assert.Equal((byte)'Z', bytes[1]);
        Assert.Contains(messages, message => message.Contains("NSIS"));
        Assert.Throws<ArgumentException>(() => new InstallerPackageBuilder(null, Path.Combine(_root, "out")).BuildFromDirectory(source, "1.2.3"));
    }
}
