/*
 * Drives ConnectedPatches through download, install, recognition and cleanup. Each test gets a
 * fresh GameFolder and a ReleaseRepository with generation 1 published on the shared
 * ServiceFixture, and uses one ConnectedPatches built from a catalog client, a content client and
 * a HistoricalPatchRecognition under the folder root. Tests download packages into folder.Library,
 * scan folder.Root for games and install into them; Next publishes r2 as generation 2 when a test
 * needs a newer release. The service's data folder is shared by the whole collection, so Clear
 * runs at construction and at disposal to drop per-release overrides and install counts.
 */
using Dalrivel.Client;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Tests.Client;

/// <summary>
/// Patch delivery through ConnectedPatches against the verifier and service stand-ins: patch r1
/// offered in generation 1, r2 in generation 2 where a test publishes it (Next).
/// </summary>
[Collection("service")]
public sealed class PatchDeliveryTests : IDisposable
{
    private readonly ServiceFixture service;
    private readonly GameFolder folder = new();
    private readonly ReleaseRepository repository;
    /// <summary>
    /// r1's payload, kept so a test can place r1's files by hand without going through an install.
    /// </summary>
    private readonly Dictionary<string, byte[]> first;
    private readonly PublicContentClient content = DesktopEndpoints.CreateContent();
    private readonly ReleaseCatalogClient catalog;
    private readonly ConnectedPatches patches;

    public PatchDeliveryTests(ServiceFixture service)
    {
        this.service = service;
        repository = new(service, folder);
        // Patch writes r1's documents and sets p1's offer, and Publish snapshots the offers as
        // they stand. Patch must therefore come first.
        first = repository.Patch(1).Payload;
        repository.Publish(1);
        // Catalog state, including the generation history, lives under this test's folder root, so
        // every test starts with no history.
        catalog = DesktopEndpoints.CreateReleaseCatalog(Path.Combine(folder.Root, "state"), folder.Log);
        // The fourth argument enables historical recognition with its cache under "history"; a
        // ConnectedPatches built without it refuses adoption.
        patches = new(catalog, content, folder.Log, new(catalog, content, Path.Combine(folder.Root, "history"), folder.Log), folder.Index);
        // Removes leftovers that an earlier test in the collection may have written to the shared
        // data folder.
        Clear();
    }

    public void Dispose()
    {
        Clear();
        content.Dispose();
        folder.Dispose();
    }

    /// <summary>Drops the answers these tests serve for r1 and r2 and the installs counted for them.</summary>
    private void Clear()
    {
        // The releases folders hold download.json overrides that tests write; the installs folders
        // hold one file per counted install.
        foreach (var path in new[] { "api/v1/releases/r1", "api/v1/releases/r2", "received/installs/r1", "received/installs/r2" })
            if (Directory.Exists(Path.Combine(service.Data, path))) Directory.Delete(Path.Combine(service.Data, path), true);
    }

    /// <summary>
    /// Cached archives are named by their SHA-256, with ".partial" for an unfinished transfer and
    /// ".archive" for a finished one.
    /// </summary>
    private string Archives => Path.Combine(folder.Library.Root, ".archives");
    /// <summary>
    /// Files the client set aside after a digest mismatch.
    /// </summary>
    private string[] Invalid => Directory.GetFiles(Archives, "*.invalid-*");
    /// <summary>
    /// Reads p1's currently offered descriptor, so after Next this is r2's zip rather than r1's.
    /// </summary>
    private TargetReference Zip => ReleaseDocuments.Read<ReleaseDescriptor>(repository.Read(repository.Offers["p1"].Descriptor.TargetPath)).Artifacts.Single().Target;
    /// <summary>
    /// A release with no folder yet counts as zero installs.
    /// </summary>
    private int Installs(string release) => Directory.Exists(Path.Combine(service.Data, "received/installs", release))
        ? Directory.GetFiles(Path.Combine(service.Data, "received/installs", release)).Length : 0;

    private Dictionary<string, byte[]> Next()
    {
        var payload = repository.Patch(2).Payload;
        repository.Publish(2);
        return payload;
    }

    /// <summary>
    /// Single fails the test unless the download yields exactly one package.
    /// </summary>
    private async Task<StoredPackage> Download(string release) => (await patches.Download(folder.Library, "game1", "p1", release, "en")).Single();

    private async Task<List<GameInstall>> Scan()
    {
        // Refreshing first makes the detection catalogs reflect the latest published generation.
        await patches.Refresh();
        return new GameScanner(patches.DetectionCatalogs("en"), folder.Log).Scan([folder.Root], default);
    }

    /// <summary>
    /// ThrowsAnyAsync accepts any exception type; only the exact message is compared.
    /// </summary>
    private static async Task Refused(string reason, Task task) => Assert.Equal(reason, (await Assert.ThrowsAnyAsync<Exception>(() => task)).Message);

    [Fact]
    public async Task DownloadsTheNewerReleaseResumingACutTransfer()
    {
        var payload = Next();
        // Zip is read after Next, so this is r2's target and its real bytes.
        var (zip, bytes) = (Zip, repository.Read(Zip.TargetPath));
        Directory.CreateDirectory(Archives);
        // Half of the true bytes, stored under the name the client resumes from. For 1000 bytes,
        // 500 are already present and only the remaining 500 are fetched.
        File.WriteAllBytes(Path.Combine(Archives, zip.Sha256 + ".partial"), bytes[..(bytes.Length / 2)]);
        var package = await Download("r2");
        Assert.Equal(("r2", new CachedArtifact(zip.Sha256, zip.Length)), (package.Catalog.ReleaseId, package.Archive));
        // The finished archive equals the full published file, showing that the resumed tail was
        // joined to the correct prefix.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Archives, zip.Sha256 + ".archive")));
        Assert.Equal(payload["mod/fix.dll"], File.ReadAllBytes(Path.Combine(folder.Library.Root, package.Key, "package/mod/fix.dll")));
    }

    [Fact]
    public async Task RefusesUnboundAvailabilityAndBytesThatDifferFromTheRelease()
    {
        var (zip, bytes) = (Zip, repository.Read(Zip.TargetPath));
        // The service's availability answer names a digest other than the one in r1's signed
        // descriptor.
        service.Write("api/v1/releases/r1/download.json", new DownloadResolution("r1", "patch", zip with { Sha256 = new('0', 64) }));
        await Refused("Download availability differs from the authenticated release", Download("r1"));
        // Removing the override lets later downloads use the service's default answer again.
        File.Delete(Path.Combine(service.Data, "api/v1/releases/r1/download.json"));

        // A partial file is continued, not started over, so a wrong beginning spoils the whole.
        Directory.CreateDirectory(Archives);
        // A half-length prefix of the wrong bytes. The digest check fails only after the transfer
        // completes.
        File.WriteAllBytes(Path.Combine(Archives, zip.Sha256 + ".partial"), new byte[bytes.Length / 2]);
        await Refused("Downloaded artifact differs from its authenticated target", Download("r1"));
        // The spoiled partial is set aside exactly once.
        Assert.Single(Invalid);
        // With the bad partial gone, the transfer starts over and succeeds.
        var package = await Download("r1");

        // Tampered in the cache and at the origin: retired twice, and the game is left as it was.
        var game = (await Scan()).Single();
        var before = folder.Files();
        // The cached archive with its last byte inverted.
        File.WriteAllBytes(Path.Combine(Archives, zip.Sha256 + ".archive"), [.. bytes[..^1], (byte)~bytes[^1]]);
        // The same corrupted bytes at the origin mean a fresh fetch fails as well, so two more
        // files are set aside (three in all).
        service.Write("releases/targets/" + zip.TargetPath, (byte[])[.. bytes[..^1], (byte)~bytes[^1]]);
        await Refused("Downloaded artifact differs from its authenticated target", patches.Install(folder.Library, package, game));
        Assert.Equal(3, Invalid.Length);
        Assert.Equal(before, folder.Files());
        Assert.Equal(0, Installs("r1"));
        // Restores the original bytes and relists their length and digest, so the origin matches
        // r1 again.
        repository.Put(zip.TargetPath, bytes);

        // A signed archive whose contents differ from the release's inventory stores nothing.
        var (release, payload) = repository.Patch(2);
        payload["LICENSE.txt"] = Fx.Utf8("Free to use, release 9");
        // Re-offers r2 with the changed zip as its only artifact, listed as a valid target, so
        // only the inventory check can catch it.
        repository.Offer(release with { Artifacts = [new("patch", repository.Put("patches/p1/r2/other.zip", Fx.Zip(payload.Select(p => (p.Key, p.Value)))))] },
            "patches/p1/r2/descriptor.json");
        repository.Publish(2);
        await Refused("Payload hash mismatch: LICENSE.txt", Download("r2"));
        // The failed r2 download left the library holding just r1's package.
        Assert.Equal(package.Key, folder.Library.List().Single().Key);
    }

    [Fact]
    public async Task InstallsIntoTheScannedGameAfterReviewAndUpdatesIt()
    {
        var game = (await Scan()).Single();
        var package = await Download("r1");
        // Even game0, which the catalog lists as game1's legacy id, is refused as a different
        // game.
        await Refused("Downloaded patch does not match the selected game", patches.Install(folder.Library, package, game with { GameId = "game0" }));
        // A DLL of someone else's at the patch's path needs a review the user accepts.
        folder.Write("mod/fix.dll", GameFolder.Bytes(99, 100));
        // Without a review callback, or with one that declines (next line), the install stops.
        await Refused("ConflictReviewRequired", patches.Install(folder.Library, package, game));
        await Refused("ConflictReviewRequired", patches.Install(folder.Library, package, game, reviewConflicts: _ => Task.FromResult(false)));
        ConflictPlan? reviewed = null;
        // Records the plan and accepts it, since the assigned plan is non-null.
        await patches.Install(folder.Library, package, game, reviewConflicts: plan => Task.FromResult((reviewed = plan) is not null));
        Assert.Equal("mod/fix.dll", reviewed!.ModDllReplacements!.Single().Path);
        // The same release again changes nothing and is not counted again.
        await patches.Install(folder.Library, package, game);
        // Reinstalling the same release keeps the receipt at r1 and adds no second count.
        Assert.Equal(("r1", 1), (FixManager.ReadReceipt(folder.Game)!.ReleaseId, Installs("r1")));

        var second = Next();
        // Once generation 2 is current, the r1 package is no longer installable.
        await Refused("The requested release is no longer offered", patches.Install(folder.Library, package, game));
        await patches.Install(folder.Library, await Download("r2"), game);
        // The update over a managed r1 folder leaves r2's install count at zero.
        Assert.Equal(("r2", 0), (FixManager.ReadReceipt(folder.Game)!.ReleaseId, Installs("r2")));
        Assert.Equal(second["mod/fix.dll"], folder.Read("mod/fix.dll"));
    }

    [Fact]
    public async Task RecognizesAHandPlacedReleaseAndAdoptsIt()
    {
        var manual = Path.Combine(folder.Root, "games", "Manual");
        Directory.CreateDirectory(Path.Combine(manual, "mod"));
        // Copies only the top-level game files into a second game folder, with no receipt.
        foreach (var file in Directory.GetFiles(folder.Game)) File.Copy(file, Path.Combine(manual, Path.GetFileName(file)));
        // Places r1's patch files by hand, exactly as the release defines them.
        foreach (var path in new[] { "mod/fix.dll", "LICENSE.txt" }) File.WriteAllBytes(Path.Combine(manual, path), first[path]);
        // Publishing r2 makes r1 an earlier release, so recognizing it needs historical
        // authentication.
        Next();
        var games = await Scan();
        var found = Assert.Single(await patches.RecognizeManual(games));
        // Recognition is keyed by folder, names r1, and finds every r1 file present.
        Assert.Equal((manual, "r1", true), (found.Key, found.Value.ReleaseId, found.Value.Complete));

        var package = await Download("r2");
        var copy = games.Single(g => g.Folder == manual);
        await Refused("Adoption requires fresh historical authentication",
            new ConnectedPatches(catalog, content, folder.Log).Install(folder.Library, package, copy, adoptReleaseId: "r1"));
        await patches.Install(folder.Library, package, copy, adoptReleaseId: "r1");
        // The adopted folder now carries an r2 receipt, and this install is counted under r2.
        Assert.Equal(("r2", 1), (FixManager.ReadReceipt(manual)!.ReleaseId, Installs("r2")));
        // A managed folder is neither recognized nor adopted again.
        Assert.Empty(await patches.RecognizeManual(games));
        await Refused("ErrorWrongReceipt", patches.Install(folder.Library, package, copy, adoptReleaseId: "r1"));
    }

    [Fact]
    public async Task RemembersEachEarlierReleaseOnceAndStopsWhenCancelled()
    {
        Next();
        var history = Path.Combine(folder.Root, "history");
        // Every call builds a new instance over the same history folder, like separate sessions.
        HistoricalPatchRecognition Recognition() => new(catalog, content, history, folder.Log);
        // A cancelled load ends as cancelled and caches nothing.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Recognition().Load("game1", "p1", new CancellationToken(true)));
        Assert.False(File.Exists(Path.Combine(history, "p1.json")));
        // A later session reads the cache and pages the same releases without listing them twice.
        Assert.Equal(["r2", "r1"], (await Recognition().Load("game1", "p1")).Select(r => r.ReleaseId));
        Assert.Equal(["r2", "r1"], (await Recognition().Load("game1", "p1")).Select(r => r.ReleaseId));
    }

    [Fact]
    public async Task TidiesDownloadsAfterAnInstallAndRemovesOne()
    {
        var game = (await Scan()).Single();
        // r1's archive stays cached alongside r2's.
        await Download("r1");
        Next();
        var package = await Download("r2");
        await patches.Install(folder.Library, package, game);
        Assert.Equal(2, Directory.GetFiles(Archives, "*.archive").Length);
        // The older release's package goes, and both archives with their owner records and locks.
        await PatchDownloadCache.InstallationCompleted(folder.Library, package.Catalog, folder.Log);
        Assert.Equal(package.Key, folder.Library.List().Single().Key);
        Assert.Empty(Directory.GetFiles(Archives));

        await PatchDownloadCache.Remove(folder.Library, package, folder.Log);
        Assert.Empty(folder.Library.List());
        // A second removal of the same package is refused rather than ignored.
        await Refused("Download was removed already", PatchDownloadCache.Remove(folder.Library, package, folder.Log));
    }

    [Fact]
    public async Task DownloadsThroughAPrivateTransferGrantUntilItExpires()
    {
        var release = repository.Patch(2).Descriptor;
        // Re-offers r2 requiring the private transfer capability, and the next line publishes it.
        repository.Offer(release with { RequiredCapabilities = ["private-patch-transfers-v1"] }, "patches/p1/r2/descriptor.json");
        repository.Publish(2);
        // The service's default answer supplies a usable grant, so the download succeeds.
        Assert.Equal("r2", (await Download("r2")).Catalog.ReleaseId);

        var zip = Zip;
        // An answer carrying no grant for a release that requires one.
        service.Write("api/v1/releases/r2/download.json", new DownloadResolution("r2", "patch", zip));
        await Refused("Private patch transfer unavailable; refresh the download", Download("r2"));
        service.Write("api/v1/releases/r2/download.json",
            new DownloadResolution("r2", "patch", zip, new(new Uri(service.Origin, zip.Url.AbsolutePath), DateTimeOffset.UtcNow.AddMinutes(-1))));
        await Refused("Private patch transfer expired or unusable; refresh the download", Download("r2"));
    }
}
