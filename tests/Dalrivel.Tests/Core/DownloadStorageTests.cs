/*
 * Tests how downloaded packages, caches and partial stages are listed, deleted and moved across
 * two storage roots. Each test fills the fixture, lists entries, and builds a plan with Prepare
 * before calling Delete or Move. Each of those calls rechecks the files against the listing. Move
 * is stopped at named checkpoints and run again, which shows it keeps a journal, commits the new
 * settings only once, and removes sources only after that commit.
 */
using Dalrivel.Core;

namespace Dalrivel.Tests;

public sealed class DownloadStorageTests : IDisposable
{
    readonly DownloadFixture f = new();
    public void Dispose() => f.Dispose();
    /// <summary>
    /// The optional checkpoint is called with a step name, so a test can throw from it to stop
    /// Delete or Move at that point.
    /// </summary>
    DownloadStorage Storage(Action<string>? checkpoint = null) => new(f.Data, f.Log, checkpoint);
    /// <summary>
    /// Sorting the paths lets the assertions compare sets of files without depending on enumeration
    /// order.
    /// </summary>
    static string[] Paths(DownloadEntry e) => [.. e.Files.Select(x => x.File.Path).Order()];

    [Fact]
    public async Task List_GroupsReleaseCopiesAndShowsCachesAndStagesWithSizes()
    {
        await f.Fill();
        var entries = Storage().List([f.A, f.B]);

        var package = entries.Single(e => e.Kind == "package");
        Assert.Equal("Title g · 1.0", package.Label);
        // The same release stored under two keys becomes one package entry, together with its lock
        // files and the shared archive with its JSON sidecar.
        Assert.Equal([.. new[] { $"{f.Key1}/package/a.dll", $"{f.Key1}/package.json", $"{f.Key1}.lock", $"{f.Key2}/package/a.dll",
            $"{f.Key2}/package.json", $"{f.Key2}.lock", $".archives/{f.Archive}.archive", $".archives/{f.Archive}.json" }.Order()], Paths(package));
        // All package paths are resolved against root A, so both keyed copies and the archive live
        // in the first root.
        Assert.Equal(package.Files.Sum(x => new FileInfo(Path.Combine(f.A, x.File.Path)).Length), package.Bytes);
        // Cache sizes count the payload only; the stage counts every file it holds.
        var transfer = entries.Single(e => e.Kind == "transfer");
        // The transfer cache is identified by its path under .archives, and its size is the
        // payload's length only.
        Assert.Equal((".archives/" + f.Transfer, "other archive".Length), (transfer.Id, transfer.Bytes));
        Assert.Equal(5, entries.Single(e => e.Kind == "app").Bytes);
        var stage = entries.Single(e => e.Kind == "partial");
        // The stage is found in root B, not A, and carries its own label from its metadata.
        Assert.Equal((f.B, f.Stage, "Title s · 1.0"), (stage.Root, stage.Id, stage.Label));
        Assert.Equal([$"{f.Stage}/package/b.dll", $"{f.Stage}/stage.json"], Paths(stage));
        // The stage size is the 4-byte DLL plus whatever length stage.json has on disk.
        Assert.Equal(4 + new FileInfo(f.At("b", f.Stage, "stage.json")).Length, stage.Bytes);
        Assert.Equal(4, entries.Length);
    }

    [Fact]
    public async Task Delete_RemovesOnlyThePlannedEntry()
    {
        await f.Fill();
        var storage = Storage();
        var package = storage.List([f.A, f.B]).Single(e => e.Kind == "package");
        // Delete receives the plan from Prepare, never raw entries, so the listed files are
        // checked again first.
        storage.Delete(storage.Prepare([f.A, f.B], [package]));

        Assert.All(package.Files, x => Assert.False(File.Exists(Path.Combine(f.A, x.File.Path))));
        Assert.False(Directory.Exists(f.At("a", f.Key1)));
        Assert.Equal(["app", "partial", "transfer"], storage.List([f.A, f.B]).Select(e => e.Kind).Order());
        // A file that belongs to no entry survives the delete.
        Assert.True(File.Exists(f.At("a", "keep.txt")));
    }

    [Fact]
    public async Task Delete_RefusesAStaleListAChangedFileAndAnUnexplainedFile()
    {
        await f.Fill();
        var storage = Storage();
        var entries = storage.List([f.A, f.B]);
        var stage = entries.Single(e => e.Kind == "partial");
        // Growing a file after List makes the listing stale, so Prepare refuses the stage.
        File.AppendAllText(f.At("b", f.Stage, "package", "b.dll"), "more");
        Assert.Contains("changed", Assert.Throws<IOException>(() => storage.Prepare([f.A, f.B], [stage])).Message);

        var package = entries.Single(e => e.Kind == "package");
        var plan = storage.Prepare([f.A, f.B], [package]);
        // The content keeps its length but one byte differs, so only a hash check catches the
        // change made after Prepare.
        File.WriteAllText(f.At("a", f.Key2, "package", "a.dll"), "g:a.dlX");
        Assert.Throws<IOException>(() => storage.Delete(plan));
        // The failed Delete removed nothing, so the check runs before any file goes.
        Assert.All(plan.Files, x => Assert.True(File.Exists(Path.Combine(x.Root, x.File.Path))));

        File.WriteAllText(f.At("a", f.Key2, "package", "a.dll"), "g:a.dll");
        // A file that no entry accounts for blocks Prepare with a user-facing key rather than an
        // IOException.
        DownloadFixture.Write(f.At("a", f.Key1, "package", "extra.txt"), "?");
        Assert.Equal("ErrorUnexpectedFile", Assert.Throws<UserFacingException>(() => storage.Prepare([f.A, f.B], [package])).Key);
    }

    [Fact]
    public async Task Move_ResumesFromItsJournalAndCommitsSettingsOnceBeforeRemovingSources()
    {
        await f.Fill();
        string? stopAt = null;
        // The callback clears stopAt before throwing, so the next Move passes that checkpoint and
        // carries on.
        var storage = Storage(point => { if (point == stopAt) { stopAt = null; throw new OperationCanceledException(point); } });
        // With no entries given, the plan covers everything in both roots.
        var plan = storage.Prepare([f.A, f.B]);
        var destination = f.At("c");
        var commits = 0;
        // Commit must run while every source file still exists, and with the destination and
        // exactly the plan's roots.
        void Commit(string to, string[] from)
        {
            commits++;
            Assert.Equal((destination, plan.Roots), (to, from));
            Assert.All(plan.Files, x => Assert.True(File.Exists(Path.Combine(x.Root, x.File.Path))));
        }

        // A destination inside one of the source roots is refused before anything is copied.
        Assert.Contains("overlap", Assert.Throws<IOException>(() => storage.Move(plan, f.At("a", "inner"), Commit)).Message);
        stopAt = "copied";
        Assert.Throws<OperationCanceledException>(() => storage.Move(plan, destination, Commit));
        Assert.True(storage.MovePending);
        Assert.False(storage.Pending()!.Committed);
        // A partly written copy resumes from where it stopped.
        var first = Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories).Single();
        using (var stream = File.OpenWrite(first)) stream.SetLength(3);
        // While a move is pending, Delete is refused.
        Assert.Throws<IOException>(() => storage.Delete(plan));
        // A fresh plan cannot start a second move while the journal is pending.
        Assert.Contains("recovery", Assert.Throws<IOException>(() => storage.Move(storage.Prepare([f.A, f.B]), destination, Commit)).Message);

        stopAt = "removed";
        // Stopping at "removed" happens after the commit, so the journal now records Committed.
        Assert.Throws<OperationCanceledException>(() => storage.Move(plan, destination, Commit));
        Assert.True(storage.Pending()!.Committed);
        storage.Move(plan, destination, Commit);

        // Three Move calls ran, but Commit ran once.
        Assert.Equal(1, commits);
        Assert.False(storage.MovePending);
        Assert.All(plan.Files, x => Assert.Equal(x.File.Sha256, DownloadFixture.Sha(File.ReadAllText(Path.Combine(destination, x.File.Path)))));
        // Root A is left holding only the unrelated file, and root B is left empty.
        Assert.Equal([f.At("a", "keep.txt")], Directory.EnumerateFileSystemEntries(f.A));
        Assert.Empty(Directory.EnumerateFileSystemEntries(f.B));
        Assert.Equal(4, storage.List([destination]).Length);
    }
}
