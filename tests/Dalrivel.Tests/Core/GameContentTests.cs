/*
 * Tests game discovery, recognition of hand-placed patch files, asset packs on top of a base
 * patch, the package library, log scrubbing, translations, release-archive validation and INI
 * merging. Most tests use a GameFolder fixture, which supplies a temp game folder, a library and
 * catalogs for a plain patch. Packages reach a FixManager through GameFolder.Store, and refusals
 * are checked by their user-facing key with Refused.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Dalrivel.Contracts;
using Dalrivel.Core;
using static Dalrivel.Tests.GameFolder;

namespace Dalrivel.Tests;

public sealed class GameContentTests : IDisposable
{
    private readonly GameFolder g = new();
    public void Dispose() => g.Dispose();

    [Fact]
    public void ScanFindsVerifiedAndUnsupportedBuildsAndSkipsLinks()
    {
        // A second executable with different PE bytes sits two folders deeper and should be
        // reported as an unsupported build.
        var games = Path.Combine(g.Root, "games");
        var other = Path.Combine(games, "Other", "Deep");
        Directory.CreateDirectory(other);
        File.WriteAllBytes(Path.Combine(other, g.Exe), Pe32(7));
        // A copy of the exe inside the backup folder must not count as another game.
        g.Write(".dalrivel-backup/" + g.Exe, g.ExeBytes);
        // A symbolic link to the game folder should be skipped rather than reported twice.
        Directory.CreateSymbolicLink(Path.Combine(games, "Linked"), g.Game);
        // The same root is passed with and without a trailing slash, yet each game appears once.
        var found = new GameScanner(g.Plain(1, []), g.Log).Scan([games, games + "/"], CancellationToken.None).OrderBy(f => f.Folder).ToList();
        Assert.Equal([(g.Game, true, "Verified build · ready to fix"), (other, false, "Unsupported build · fixes blocked")],
            found.Select(f => (f.Folder, f.Supported, f.Status)));
        // Trailing slashes are normalized before comparing, so a folder already present in the
        // second list is dropped from the suggestions.
        Assert.Equal([g.Game], FolderPaths.Suggestions([g.Game + "/", other], [other + "/"]));
        // A relative path is rejected instead of being resolved.
        Assert.Throws<ArgumentException>(() => FolderPaths.Normalize("games/Game"));
    }

    [Fact]
    public async Task FilesPlacedByHandAreRecognizedAndAdopted()
    {
        var payload = new Dictionary<string, byte[]>();
        var manager = g.Manager(await g.Store(g.Plain(1, payload), payload));
        // With none of the payload present, there is nothing to recognize.
        Assert.Null(manager.InspectManualInstallation(g.Game));
        g.Write("mod/fix.dll", payload["mod/fix.dll"]);
        // One payload file on disk gives a partial match that lists just that file.
        var partial = manager.InspectManualInstallation(g.Game)!;
        Assert.Equal(["mod/fix.dll"], partial.MatchingComponents);
        Assert.False(partial.Complete);
        // Install refuses while the hand-placed copy is incomplete.
        Refused("PartialManualHint", () => manager.Install(g.Game));
        g.Write("LICENSE.txt", payload["LICENSE.txt"]);
        // The second release differs only in fix.dll, so the files on disk can match r1 alone.
        var other = new Dictionary<string, byte[]>(payload) { ["mod/fix.dll"] = [1] };
        var offline = OfflinePatchRecognizer.Inspect(g.Game, [Descriptor("r1", 1, payload), Descriptor("r2", 2, other)])!;
        // The result is Complete even though settings.ini still holds the user's INI rather than
        // the template bytes.
        Assert.Equal(("1.0", true, "r1"), (offline.Version, offline.Complete, offline.ReleaseId));
        manager.Install(g.Game, Descriptor("r1", 1, payload));
        // Adopting the hand-placed files records a distinct baseline in the receipt.
        Assert.Equal("pre-existing-dalrivel", manager.GetReceipt(g.Game)!.Baseline);
        // Once the folder is managed, it is no longer reported as a manual installation.
        Assert.Null(OfflinePatchRecognizer.Inspect(g.Game, [Descriptor("r1", 1, payload)]));
    }

    [Fact]
    public async Task AssetPackNeedsTheBasePatchAndKeepsItsOwnMarker()
    {
        // The pack catalog carries only its own data file and targets patch id pack1, while the
        // manager is given ["p1"] as its known patch ids.
        var files = new Dictionary<string, byte[]> { ["data/extra.moggapack"] = Bytes(50, 64) };
        var pack = new Catalog("game1", "Game", "1.0", [g.Edition], [new("data/extra.moggapack", Sha(files["data/extra.moggapack"]))], g.Exe,
            ReleaseId: "a1", ReleaseSequence: 1, PatchId: "pack1", AssetPack: new(En("Extra")));
        var packs = g.Manager(await g.Store(pack, files), patchIds: ["p1"]);
        // The pack cannot be installed before the base patch.
        Refused("AssetPackPatchRequired", () => packs.Install(g.Game));
        var payload = new Dictionary<string, byte[]>();
        g.Manager(await g.Store(g.Plain(1, payload), payload)).Install(g.Game);
        packs.Install(g.Game);
        // The pack keeps its own receipt under a folder named for its patch id, apart from the
        // base receipt.
        Assert.Equal("pack1", Assert.Single(FixManager.AssetPackReceipts(g.Game)).PatchId);
        Assert.True(File.Exists(Path.Combine(g.Game, ".dalrivel-assets-pack1", "receipt.json")));
        Assert.Equal("r1", FixManager.ReadReceipt(g.Game)!.ReleaseId);
        packs.Remove(g.Game);
        Assert.Empty(FixManager.AssetPackReceipts(g.Game));
        Assert.False(File.Exists(Path.Combine(g.Game, "data", "extra.moggapack")));
        // Removing the pack leaves the base patch's single index entry in place.
        Assert.Single(g.Index.Read());
    }

    [Fact]
    public async Task LibraryStoresListsVerifiesAndRemovesPackages()
    {
        var payload = new Dictionary<string, byte[]>();
        var catalog = g.Plain(1, payload);
        await g.Store(catalog, payload);
        // Storing the same catalog a second time still gives a provider that verifies, and the
        // list keeps one entry.
        PackageLibrary.Verify(await g.Store(catalog, payload));
        var entry = Assert.Single(g.Library.List());
        Assert.Equal(PackageLibrary.Key(catalog), entry.Key);
        // Notices are read from the stored LICENSE.txt of release 1.
        var notice = Assert.Single(PackageNotices.Read(g.Library, "game1", g.Log));
        Assert.Equal(("p1", "LICENSE.txt", "Free to use, release 1"), (notice.ProductId, notice.Path, notice.Text));

        var folder = Path.Combine(g.Library.Root, entry.Key);
        File.WriteAllText(Path.Combine(folder, "stray.txt"), "");
        // An extra file inside the stored package blocks removal.
        Refused("ErrorUnexpectedFile", () => g.Library.ValidateRemoval(entry));
        File.Delete(Path.Combine(folder, "stray.txt"));
        // A link inside the package that points into the game folder blocks removal, so nothing
        // outside the library is reached through it.
        File.CreateSymbolicLink(Path.Combine(folder, "package", "mod", "fix.dll.lnk"), Path.Combine(g.Game, "engine.dll"));
        Refused("ErrorLinkedPath", () => g.Library.Remove(entry));
        File.Delete(Path.Combine(folder, "package", "mod", "fix.dll.lnk"));
        g.Library.Remove(entry);
        Assert.Empty(g.Library.List());
        Assert.False(Directory.Exists(folder));

        // A payload path climbing out of the package folder is refused, and no file appears beside
        // the library.
        var escaping = catalog with { Files = [new("../escape.dll", Sha([1]))] };
        Assert.Equal("ErrorUnsafePath", (await Assert.ThrowsAsync<UserFacingException>(() => g.Library.StoreAsync(g.Library.Open(escaping), CancellationToken.None))).Key);
        Assert.False(File.Exists(Path.Combine(g.Library.Root, "escape.dll")));
    }

    [Fact]
    public void ProblemReportLogsAreCollectedAndScrubbed()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The log holds the home folder, a Windows profile path, a key-value secret and a signed
        // query string.
        g.Write("mod/DALRIVEL.log", Encoding.UTF8.GetBytes($"open {home}/game and C:\\Users\\bob\\x\napi_key: abc 123\nget https://h/p?sig=1 done\n"));
        var log = Assert.Single(PatchReportLogs.Collect(g.Game, g.Plain(1, [])));
        // Both profile paths become [user], the secret is rewritten as key=[redacted], and the
        // query after '?' is replaced.
        Assert.Equal(("DALRIVEL.log", "open [user]/game and [user]\\x\napi_key=[redacted]\nget https://h/p?[redacted] done\n"), (log.Name, log.Text));
    }

    [Fact]
    public void TranslationFollowsTheChosenLanguage()
    {
        var text = new TranslationCatalog(new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new() { ["Hi"] = "Hello", ["Size"] = "{0:N1} MB" },
            ["de"] = new() { ["Hi"] = "Hallo" },
        });
        var changed = new List<string?>();
        text.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        text.Select("de");
        // "Size" has no German text, so it falls back to English and is formatted with German
        // digits. An unknown key shows as its name in brackets.
        Assert.Equal(("Hallo", "1,5 MB", "[Nope]"), (text["Hi"], text.Format("Size", 1.5), text["Nope"]));
        // Changing language raises the indexer change first, then Culture.
        Assert.Equal(["Item[]", "Culture"], changed);
        text.Select("auto", CultureInfo.GetCultureInfo("fr-FR"));
        // With no French table, "auto" keeps its preference but resolves to English.
        Assert.Equal(("auto", "en", "Hello"), (text.Preference, text.Culture.Name, text["Hi"]));
    }

    [Theory]
    [InlineData("[Display]\nVSync=1\nFPS=30\n", null)]
    [InlineData("[Display]\nVSync=1\nFPS=60\n", typeof(InvalidDataException))]
    [InlineData("[Display]\nVSync=1\nFPS=30\nfps=30\n", typeof(UserFacingException))]
    public async Task AuthoringChecksTemplatesAgainstDefaults(string template, Type? refusal)
    {
        var payload = new Dictionary<string, byte[]>();
        var catalog = g.Plain(1, payload);
        payload["settings.ini"] = Encoding.UTF8.GetBytes(template);
        var game = new CatalogGameDefinition("game1", En("Game"), "supported", [new(g.Exe, [])],
            [new("b1", g.Exe, En("Steam"), [new(g.Exe, Sha(g.ExeBytes))], new("identity-only", En("Checked")))], ["p1"]);
        var manifest = new PatchImportManifest(1, game, "p1", "r1", "1.0", 1, 1, ["b1"], Descriptor("r1", 1, payload).Files, "abc123", Settings: catalog.Settings!);
        var zip = Path.Combine(g.Root, "patch.zip");
        // The zip holds the payload files plus the release manifest at its root.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (path, bytes) in payload.Append(new("dalrivel-release.json", JsonSerializer.SerializeToUtf8Bytes(manifest, PatchImportManifest.Json))))
                using (var stream = archive.CreateEntry(path).Open()) stream.Write(bytes);
        var inspect = () => PatchAuthoringValidator.Inspect(zip);
        if (refusal is null) Assert.Equal("r1", (await inspect()).Manifest.ReleaseId);
        else Assert.IsType(refusal, await Record.ExceptionAsync(inspect));
    }

    [Theory]
    [InlineData("utf-8-bom")]
    [InlineData("utf-16le")]
    [InlineData("windows-1251")]
    public void IniMergeKeepsEncodingMarkAndLineEndings(string encoding)
    {
        // Windows-1251 needs the code-pages provider on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var codec = encoding switch { "utf-16le" => Encoding.Unicode, "windows-1251" => Encoding.GetEncoding(1251), _ => Encoding.UTF8 };
        // The preamble is the BOM for UTF-8 and UTF-16LE and is empty for 1251, so each case keeps
        // its own mark.
        byte[] Ini(string text) => [.. codec.GetPreamble(), .. codec.GetBytes(text)];
        var merged = IniMerge.AddMissing(Ini("[Видео]\r\nЯркость=5\r\n"), Ini("[Видео]\nЯркость=1\nКонтраст=2\n[Звук]\nГромкость=3"), encoding);
        // The user's value 5 stays, the missing key is added with CRLF, and the new section
        // follows a blank line, even though the template used LF.
        Assert.Equal(Ini("[Видео]\r\nЯркость=5\r\nКонтраст=2\r\n\r\n[Звук]\r\nГромкость=3\r\n"), merged);
        // Section and key lookup ignore case.
        Assert.Equal("5", IniMerge.ReadValue(merged, "видео", "ЯРКОСТЬ", encoding));
        // The space after '=' is kept when only the value is replaced.
        Assert.Equal(Ini("[Видео]\r\nЯркость= 9\r\n"), IniMerge.SetValues(Ini("[Видео]\r\nЯркость= 5\r\n"), new Dictionary<(string, string), string> { [("Видео", "Яркость")] = "9" }, encoding));
    }
}
