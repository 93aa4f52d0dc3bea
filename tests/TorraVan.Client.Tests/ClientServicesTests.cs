/*
 * Tests client helpers that need no server: moving the game library to a new folder, parsing
 * activation commands, and comparing version strings.
 */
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
        // Only IOException is ignored here; other errors from the delete still fail the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public void LibraryIndex_MigrationMovesGameFoldersAndIndex()
    {
        var oldLibrary = GameLibraryService.EnsureLibraryPath(Path.Combine(_root, "old"));
        var newLibrary = Path.Combine(_root, "new");
        Directory.CreateDirectory(Path.Combine(oldLibrary, "g5"));
        File.WriteAllText(Path.Combine(oldLibrary, "g5", "game.exe"), "x");
        var service = new LibraryIndexService();
        service.SaveRecord(oldLibrary, new InstalledGameRecord { GameId = 5, InstallDir = Path.Combine(oldLibrary, "g5"), ExecutablePath = Path.Combine(oldLibrary, "g5", "game.exe") });
        var reports = new List<int>();

        // Migration moves the game folder, rewrites the record's paths to the new root and reports
        // progress as a percent.
        var migrated = service.MigrateLibraryStorage(oldLibrary, newLibrary, (percent, _) => reports.Add(percent));

        // Paths are compared to the full path, as the migrated records hold full paths.
        var moved = Path.Combine(Path.GetFullPath(newLibrary), "g5");
        Assert.Equal(moved, migrated[5].InstallDir);
        Assert.Equal(Path.Combine(moved, "game.exe"), migrated[5].ExecutablePath);
        Assert.True(File.Exists(Path.Combine(moved, "game.exe")));
        Assert.False(Directory.Exists(Path.Combine(oldLibrary, "g5")));
        // The old index file is removed, leaving the new library as the only index.
        Assert.False(File.Exists(LibraryIndexService.GetIndexPath(oldLibrary)));
        Assert.Equal(moved, service.LoadLibraryIndex(newLibrary)[5].InstallDir);
        Assert.Equal(100, reports.Last());
    }

    [Fact]
    public void ActivationCommands_TakeTheCommandLineForm_AndRefuseAnotherCommandOrAnIdBelowOne()
    {
        Assert.True(ClientActivationCommands.TryParseLaunchGameCommand("--launch-game 5", out var launchId));
        Assert.Equal(5, launchId);
        // A valid command of another kind is refused.
        Assert.False(ClientActivationCommands.TryParseLaunchGameCommand(ClientActivationCommands.BuildOpenGameDetailCommand(5), out _));
        // An id of 0 is refused, since ids start at 1.
        Assert.False(ClientActivationCommands.TryParseLaunchGameCommand(ClientActivationCommands.BuildLaunchGameCommand(0), out _));
    }

    [Fact]
    public void VersionHelper_ComparesEachPartAsANumber()
    {
        // Compares part by part as numbers: 10 > 9, though the strings "1.10" and "1.9" sort the
        // other way.
        Assert.True(VersionHelper.Compare("1.10.0.0", "1.9.9.9") > 0);
    }
}
