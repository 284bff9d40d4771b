/*
 * Tests DesktopCleanup end to end on folders filled by DownloadFixture, with a game installed
 * through FixManager. The calls run in order: MarkPending, Prepare to build a plan of games and
 * download roots, Continue to carry it out, then Finish. One test checks that the game files come
 * back and only program-owned data goes. The other checks that a change after Prepare, or a
 * missing game folder, stops removal with a keyed RemovalProblem.
 */
using Dalrivel.Core;

namespace Dalrivel.Tests;

public sealed class DesktopCleanupTests : IDisposable
{
    readonly DownloadFixture f = new();
    public void Dispose() => f.Dispose();
    string Game => f.At("game");

    /// <summary>
    /// Installs a package stored in root into a game folder through FixManager: it adds mod.dll
    /// and overwrites data.txt.
    /// </summary>
    async Task Install(string root)
    {
        // The exe text is hashed into the Steam edition fingerprint below, so the folder matches
        // that edition.
        DownloadFixture.Write(Path.Combine(Game, "dalrivelgame.exe"), "exe");
        DownloadFixture.Write(Path.Combine(Game, "data.txt"), "original");
        var catalog = DownloadFixture.Package("game", null, null, "mod.dll", "data.txt") with
        { Editions = [new("Steam", "", "", new() { ["dalrivelgame.exe"] = DownloadFixture.Sha("exe") })] };
        await f.Store(root, catalog);
        new FixManager(new PackageLibrary(root, f.Log).Open(catalog), f.Log, installIndex: new ManagedInstallIndex(f.Data)).Install(Game);
        // Package files hold id:path, so the overwritten data.txt reads game:data.txt until
        // cleanup restores original.
        Assert.Equal("game:data.txt", File.ReadAllText(Path.Combine(Game, "data.txt")));
    }

    [Fact]
    public async Task Cleanup_RestoresTheGameAndDeletesOnlyOwnedData()
    {
        await f.Fill();
        await Install(f.A);
        JsonStore.Write(f.At("data", "preferences.json"), new AppPreferences("auto", LogLevel.Info, f.A, [f.B], false, null, null, true));
        JsonStore.Write(f.At("data", "library.json"), new LibraryState([], [new(Game, "", "", "", "Steam", "", "game")]));
        DownloadFixture.Write(f.At("data", "notes.txt"), "mine");
        var cleanup = new DesktopCleanup(f.Data, f.Log);

        cleanup.MarkPending("remove-all");
        // A pending removal refuses new ownership.
        Assert.Throws<IOException>(() => new ManagedInstallIndex(f.Data).Track(Game, DownloadFixture.Package("x", null, "x.exe")));
        var plan = await cleanup.Prepare();
        Assert.Equal(Game, Assert.Single(plan.Games).Folder);
        // B, listed as an extra folder in preferences, comes before A, the chosen download folder.
        Assert.Equal([f.B, f.A], plan.DownloadRoots);
        await cleanup.Continue(plan);
        cleanup.Finish();

        Assert.Equal([Path.Combine(Game, "dalrivelgame.exe"), Path.Combine(Game, "data.txt")], Directory.EnumerateFileSystemEntries(Game).Order());
        Assert.Equal("original", File.ReadAllText(Path.Combine(Game, "data.txt")));
        // notes.txt was not written by the program, so it stays while preferences, library and
        // install index go; keep.txt in A stays too, and B, which held only a stage, is removed.
        Assert.Equal([f.At("data", "notes.txt")], Directory.EnumerateFileSystemEntries(f.Data));
        Assert.Equal([f.At("a", "keep.txt")], Directory.EnumerateFileSystemEntries(f.A));
        Assert.False(Directory.Exists(f.B));
    }

    [Fact]
    public async Task Cleanup_StopsOnChangedDataAndOnAMissingManagedGame()
    {
        // Without preferences only Downloads under the data folder is scanned.
        var downloads = f.At("data", "Downloads");
        await Install(downloads);
        var cleanup = new DesktopCleanup(f.Data, f.Log);
        var plan = await cleanup.Prepare();
        Assert.Equal([downloads], plan.DownloadRoots);

        // One appended space changes the install index after Prepare, so Continue must refuse
        // before touching anything: the receipt and every downloaded file remain.
        File.AppendAllText(f.At("data", "managed-installs.json"), " ");
        Assert.Equal("RemovalDataChanged", (await Assert.ThrowsAsync<RemovalProblem>(() => cleanup.Continue(plan))).Key);
        Assert.NotNull(FixManager.ReadReceipt(Game));
        Assert.All(plan.Files.Where(x => x.Root == downloads), x => Assert.True(File.Exists(Path.Combine(downloads, x.File.Path))));

        // With the managed game folder moved away, Prepare itself refuses.
        Directory.Move(Game, f.At("moved"));
        Assert.Equal("RemovalGameUnavailable", (await Assert.ThrowsAsync<RemovalProblem>(() => cleanup.Prepare())).Key);
    }
}
