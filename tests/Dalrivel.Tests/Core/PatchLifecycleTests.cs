/*
 * Tests one patch through its full life, then each refusal that keeps a game folder unchanged. The
 * lifecycle test scans, installs release 1 with every reviewed action, changes a setting, updates
 * to release 2 and removes it. It checks file hashes against the snapshot taken before install.
 * The refusal tests make one condition bad at a time and expect a user-facing key, and most
 * confirm that no files or receipt were left behind.
 */
using System.Text;
using Dalrivel.Core;
using static Dalrivel.Tests.GameFolder;

namespace Dalrivel.Tests;

public sealed class PatchLifecycleTests : IDisposable
{
    private readonly GameFolder g = new();
    public void Dispose() => g.Dispose();

    /// <summary>
    /// Reads the current INI as UTF-8 text for line-level checks.
    /// </summary>
    private string Ini => Encoding.UTF8.GetString(g.Read("settings.ini"));

    [Fact]
    public async Task ScanInstallSettingUpdateRemoveLeavesTheFolderAsItWas()
    {
        // Relative path to hash of the untouched folder, used to prove removal restores it.
        var before = g.Files();
        var found = new GameScanner(g.Plain(1, []), g.Log).Scan([Path.Combine(g.Root, "games")], CancellationToken.None);
        Assert.Equal(["b1"], found.Select(f => f.BuildId));
        Assert.Equal(FolderPaths.Normalize(g.Game), found[0].Folder);

        // Install: every reviewed action at once, the template merged into the user's INI.
        var payload = new Dictionary<string, byte[]>();
        var v1 = g.Manager(await g.Store(g.Full(1, payload), payload));
        // A catalog with conflict profiles cannot install until the caller passes a reviewed plan.
        Refused("ConflictReviewRequired", () => v1.Install(g.Game));
        var plan = v1.PreviewConflicts(g.Game)!;
        Assert.Equal(g.Exe, plan.LargeAddressAwareExecutable);
        v1.Install(g.Game, null, plan);
        // Only FPS=30 is added to the Display section; the user's VSync=0, the comment and the
        // Audio section stay.
        Assert.Equal("; mine\r\n[Display]\r\nVSync=0\r\nFPS=30\r\n\r\n[Audio]\r\nVolume=7\r\n", Ini);
        // Byte 0x56 is the low byte of the PE characteristics. Pe32 wrote 0x02 there, and LAA adds
        // 0x20, so both bits must be set.
        Assert.Equal(0x22, g.Read(g.Exe)[0x56] & 0x22);
        // Offset 116 is pattern start 100 plus patch offset 16, inverted.
        Assert.Equal((byte)~g.Engine[116], g.Read("engine.dll")[116]);
        Assert.Equal(payload["audio.dll"], g.Read("audio.dll"));
        // The old hook was relocated, not deleted.
        Assert.Equal(g.Hook, g.Read("disabled/hook.dll"));
        Assert.False(File.Exists(Path.Combine(g.Game, "hook.dll")));
        // Each file the install changed, moved or merged has its original bytes under the backup
        // folder.
        foreach (var original in new[] { g.Exe, "engine.dll", "audio.dll", "hook.dll", "settings.ini" })
            Assert.Equal(before[original], Sha(g.Read(".dalrivel-backup/originals/" + original)));
        // No journal remains once the install has finished.
        Assert.False(File.Exists(Path.Combine(g.Game, ".dalrivel-backup", "journal.json")));
        var receipt = v1.GetReceipt(g.Game)!;
        Assert.Equal(("Installed", "r1", 2), (receipt.State, receipt.ReleaseId, receipt.SchemaVersion));
        // One receipt records every kind of action the Full catalog performs.
        Assert.Equal(["configuration-template", "conflict-disabled", "conflict-relocated", "immutable", "inline-byte-patch", "large-address-aware"],
            receipt.Files.Select(f => f.Kind).Distinct().Order());
        Assert.Equal(FolderPaths.Normalize(g.Game), Assert.Single(g.Index.Read()).Folder);
        var imported = new ManagedInstallIndex(Path.Combine(g.Root, "imported"));
        // The catalog passed is release r0, yet the imported entry records r1, the release
        // installed in the folder.
        imported.Import(found, g.Plain(0, []));
        Assert.Equal("r1", Assert.Single(imported.Read()).Catalog.ReleaseId);
        // The scanner still calls the changed exe and DLLs this verified build.
        Assert.Equal("b1", GameScanner.Inspect(g.Game, g.Full(1, [])).BuildId);

        // A setting changes only its own line.
        var snapshot = v1.ReadSettings(g.Game);
        Assert.Equal(("0", "30"), (snapshot.Values["vsync"], snapshot.Values["fps"]));
        v1.ApplySettings(snapshot, new Dictionary<string, string> { ["fps"] = "60" });
        Assert.Equal("; mine\r\n[Display]\r\nVSync=0\r\nFPS=60\r\n\r\n[Audio]\r\nVolume=7\r\n", Ini);

        // Update: the user's values stay and the new template key is added.
        var next = new Dictionary<string, byte[]>();
        var v2 = g.Manager(await g.Store(g.Full(2, next), next));
        // The update takes a fresh conflict preview because the folder changed since release 1.
        v2.Update(g.Game, v2.PreviewConflicts(g.Game));
        Assert.Equal(next["mod/fix.dll"], g.Read("mod/fix.dll"));
        Assert.Equal("r2", v2.GetReceipt(g.Game)!.ReleaseId);
        // The user's FPS=60 survives, and the key new in release 2 follows it.
        Assert.Contains("FPS=60\r\nShadows=2\r\n", Ini);

        var settings = Sha(g.Read("settings.ini"));
        v2.Remove(g.Game);
        var after = g.Files();
        // Removal keeps the user's last INI in a .dalrivel-settings- folder, with the same hash as
        // before removal.
        var kept = Assert.Single(after.Keys, k => k.StartsWith(".dalrivel-settings-"));
        Assert.Equal((true, settings), (kept.EndsWith("/settings.ini"), after[kept]));
        after.Remove(kept);
        // Apart from that kept copy, the folder matches the snapshot from before install.
        Assert.Equal(before, after);
        Assert.Empty(g.Index.Read());
    }
}

public sealed class PatchRefusalTests : IDisposable
{
    private readonly GameFolder g = new();
    public void Dispose() => g.Dispose();

    /// <summary>
    /// Installs the plain release 1 with no conflict plan.
    /// </summary>
    private async Task<FixManager> Installed()
    {
        var payload = new Dictionary<string, byte[]>();
        var manager = g.Manager(await g.Store(g.Plain(1, payload), payload));
        manager.Install(g.Game);
        return manager;
    }

    [Fact]
    public async Task InterruptedInstallIsRolledBackByRemove()
    {
        var before = g.Files();
        var payload = new Dictionary<string, byte[]>();
        var provider = await g.Store(g.Full(1, payload), payload);
        var plan = g.Manager(provider).PreviewConflicts(g.Game);
        // The checkpoint throws at "applied:3", leaving the install half done.
        Assert.Throws<TimeoutException>(() => g.Manager(provider, step => { if (step == "applied:3") throw new TimeoutException(); }).Install(g.Game, null, plan));
        var manager = g.Manager(provider);
        Assert.Equal("Recovering", manager.GetReceipt(g.Game)!.State);
        // A receipt still in Recovering blocks any new preview.
        Refused("StateUnknown", () => manager.PreviewConflicts(g.Game));
        // Remove undoes the half-done install and clears the backup folder and the index entry.
        manager.Remove(g.Game);
        Assert.Equal(before, g.Files());
        Assert.False(Directory.Exists(Path.Combine(g.Game, ".dalrivel-backup")));
        Assert.Empty(g.Index.Read());
    }

    [Fact]
    public async Task ChangedFilesAreRefused()
    {
        var manager = await Installed();
        // A second install over an existing backup is refused.
        Refused("ErrorExistingBackup", () => manager.Install(g.Game));
        var payload = new Dictionary<string, byte[]>();
        var older = g.Manager(await g.Store(g.Plain(0, payload), payload));
        // Release 0 has a lower sequence than the installed release 1, so Update refuses it.
        Assert.Throws<InvalidDataException>(() => older.Update(g.Game));
        var snapshot = manager.ReadSettings(g.Game);
        // The INI changes after the snapshot was taken, so applying that snapshot is refused.
        File.AppendAllText(Path.Combine(g.Game, "settings.ini"), "; edited\r\n");
        Refused("ErrorChangedDuring", () => manager.ApplySettings(snapshot, new Dictionary<string, string> { ["vsync"] = "1" }));
        g.Write("mod/fix.dll", [1, 2, 3]);
        // A managed file whose bytes no longer match its receipt blocks removal.
        Refused("ErrorModified", () => manager.Remove(g.Game));
    }

    [Fact]
    public async Task SettingsKeepTheirConditionsAndValues()
    {
        var manager = await Installed();
        var snapshot = manager.ReadSettings(g.Game);
        // 45 is not one of the dropdown's options.
        Refused("SettingsValueInvalid", () => manager.ApplySettings(snapshot, new Dictionary<string, string> { ["fps"] = "45" }));
        // fps is enabled only while vsync is "0", so setting vsync to 1 and fps together is
        // blocked.
        Refused("SettingsConditionBlocked", () => manager.ApplySettings(snapshot, new Dictionary<string, string> { ["vsync"] = "1", ["fps"] = "60" }));
        manager.ApplySettings(snapshot, new Dictionary<string, string> { ["vsync"] = "1" });
        // Turning vsync on alone is allowed, and fps keeps its value.
        Assert.Contains("VSync=1\r\nFPS=30", Encoding.UTF8.GetString(g.Read("settings.ini")));
        Refused("SettingsVersionMismatch", () => manager.ApplySettings(snapshot with { Version = "0.9" }, new Dictionary<string, string> { ["vsync"] = "0" }));
    }

    [Fact]
    public async Task WrongPackageHashIsRefusedAndLeavesNothing()
    {
        var payload = new Dictionary<string, byte[]>();
        var catalog = g.Plain(1, payload);
        // The payload changes after the catalog hashed it, so the store fails.
        payload["mod/fix.dll"] = [9, 9];
        Assert.Equal("ErrorPackageHash", (await Assert.ThrowsAsync<UserFacingException>(() => g.Store(catalog, payload))).Key);
        Assert.Empty(g.Library.List());
        // Only the lock file is left in the library after the failed store.
        Assert.Equal([PackageLibrary.Key(catalog) + ".lock"], Directory.EnumerateFileSystemEntries(g.Library.Root).Select(Path.GetFileName));

        var before = g.Files();
        var stored = await g.Store(catalog = g.Plain(2, payload = []), payload);
        // The stored package is corrupted after a good store.
        File.WriteAllBytes(Path.Combine(g.Library.Root, PackageLibrary.Key(catalog), "package/mod/fix.dll"), [9, 9]);
        Refused("ErrorPackageHash", () => PackageLibrary.Verify(stored));
        // Install checks the package hash before touching the game, so neither files nor a backup
        // appear.
        Refused("ErrorPackageHash", () => g.Manager(stored).Install(g.Game));
        Assert.Equal(before, g.Files());
        Assert.False(Directory.Exists(Path.Combine(g.Game, ".dalrivel-backup")));
    }

    [Fact]
    public async Task DuplicateKeyInTheUserIniRefusesTheMerge()
    {
        // The key appears twice in different case, so the merge cannot pick one.
        g.Write("settings.ini", Encoding.UTF8.GetBytes("[Display]\nVSync=0\nvsync=1\n"));
        var payload = new Dictionary<string, byte[]>();
        var manager = g.Manager(await g.Store(g.Plain(1, payload), payload));
        var before = g.Files();
        Refused("ErrorIniAmbiguous", () => manager.Install(g.Game));
        Assert.Equal(before, g.Files());
        Assert.Null(manager.GetReceipt(g.Game));
    }

    [Fact]
    public async Task ReviewedPlanMustStillMatch()
    {
        var payload = new Dictionary<string, byte[]>();
        var manager = g.Manager(await g.Store(g.Full(1, payload), payload));
        var plan = manager.PreviewConflicts(g.Game);
        // The relocation target is taken after review, so install refuses to overwrite it.
        g.Write("disabled/hook.dll", [1]);
        Refused("ErrorOccupied", () => manager.Install(g.Game, null, plan));
        File.Delete(Path.Combine(g.Game, "disabled/hook.dll"));
        // A file the plan did not see appears, so the reviewed plan no longer matches.
        g.Write("mod/fix.dll", [1]);
        Refused("ConflictReviewChanged", () => manager.Install(g.Game, null, plan));
    }

    [Fact]
    public async Task LinkedGameFolderIsRefused()
    {
        var linked = Path.Combine(g.Root, "linked");
        Directory.CreateSymbolicLink(linked, g.Game);
        var payload = new Dictionary<string, byte[]>();
        var manager = g.Manager(await g.Store(g.Plain(1, payload), payload));
        // A game folder reached through a symbolic link is refused, and nothing is written through
        // it.
        Refused("ErrorLinkedPath", () => manager.Install(linked));
        Assert.False(Directory.Exists(Path.Combine(g.Game, ".dalrivel-backup")));
    }

    [Fact]
    public async Task RunningGameIsRefused()
    {
        // The game exe is a real program started through a link named like the process, so the
        // guard finds it by name and then by its full path.
        File.Copy("/usr/bin/sleep", Path.Combine(g.Game, g.Exe), true);
        var link = Path.Combine(g.Root, Path.GetFileNameWithoutExtension(g.Exe));
        File.CreateSymbolicLink(link, Path.Combine(g.Game, g.Exe));
        // The program sleeps 30 seconds, long enough for the check, and the finally block kills
        // it.
        using var game = System.Diagnostics.Process.Start(link, "30");
        try
        {
            var payload = new Dictionary<string, byte[]>();
            var manager = g.Manager(await g.Store(g.Plain(1, payload), payload));
            Refused("ErrorGameRunning", () => manager.Install(g.Game));
        }
        finally { game.Kill(); game.WaitForExit(); }
    }
}
