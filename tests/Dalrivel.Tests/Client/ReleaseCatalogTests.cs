/*
 * Exercises ReleaseCatalogClient from DesktopEndpoints.CreateReleaseCatalog, plus ConnectedPatches
 * lookups, game detection and PatchUpdatePlanner. Each test starts from generation 1 with patch r1
 * and app-1. Client builds a new client on every call over a state folder in the test's
 * GameFolder, so checks made through a fresh client show what is kept on disk, such as the
 * generation history and discovery cache, rather than in memory. Republish swaps p1's offer
 * through a function and publishes a generation, feeding altered offers to the client. Refused
 * requires an InvalidDataException of exactly that type with the given message.
 */
using Dalrivel.Client;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Tests.Client;

/// <summary>
/// The signed release catalog's jobs through DesktopEndpoints.CreateReleaseCatalog, against the
/// verifier and service stand-ins and a repository each test publishes (patch r1, app-1, generation 1).
/// </summary>
[Collection("service")]
public sealed class ReleaseCatalogTests : IDisposable
{
    private readonly ServiceFixture service;
    private readonly GameFolder folder = new();
    private readonly ReleaseRepository repository;

    public ReleaseCatalogTests(ServiceFixture service)
    {
        this.service = service;
        repository = new(service, folder);
        // Patch and App set the p1 and dalrivel-app offers, and Publish lists both in generation
        // 1.
        repository.Patch(1);
        repository.App(1);
        repository.Publish(1);
    }

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// Clients sharing a state folder name share their history and discovery cache.
    /// </summary>
    private ReleaseCatalogClient Client(string state = "state") => DesktopEndpoints.CreateReleaseCatalog(Path.Combine(folder.Root, state), folder.Log);

    /// <summary>
    /// ThrowsAsync rejects derived types, so the exception must be exactly InvalidDataException.
    /// </summary>
    private static async Task Refused(string reason, Task task) =>
        Assert.Equal(reason, (await Assert.ThrowsAsync<InvalidDataException>(() => task)).Message);

    private void Republish(long generation, Func<SignedOffer, SignedOffer> change)
    {
        // Only p1's offer changes; all other offers are carried into the generation unchanged.
        repository.Offers["p1"] = change(repository.Offers["p1"]);
        repository.Publish(generation);
    }

    [Fact]
    public async Task RefreshesTheCatalogAndRefusesReplays()
    {
        var client = Client();
        var first = await client.Refresh();
        // The hd product comes from the asset catalog that Publish adds by default.
        Assert.Equal("1 p1 dalrivel-app hd", string.Join(' ', [first.Generation, .. first.Offers.Select(o => o.ProductId)]));
        // An unchanged generation is accepted again.
        Assert.Equal(1L, (await client.Refresh()).Generation);
        // Keeps generation 1's index bytes so they can be served again later.
        var olderIndex = repository.Read(ReleaseCatalogClient.IndexTarget);
        repository.Patch(2);
        // Without the asset catalog, generation 2's offers are r2 and app-1 only, as the next
        // check shows.
        repository.Publish(2, assets: false);
        var second = await client.Refresh();
        Assert.Equal("2 r2 app-1", string.Join(' ', [second.Generation, .. second.Offers.Select(o => o.ReleaseId)]));

        // The history is kept in the state folder, so a new client refuses the replay too.
        repository.Put(ReleaseCatalogClient.IndexTarget, olderIndex);
        await Refused("Catalog generation was replayed or reused", Client().Refresh());
        // Reuses r2's release id under a new sequence number.
        Republish(3, o => o with { ReleaseSequence = 3 });
        await Refused("An immutable release identity was reused", Client().Refresh());
        // A new id whose sequence, 1, does not advance past r2's sequence of 2.
        Republish(3, o => o with { ReleaseId = "r0", ReleaseSequence = 1 });
        await Refused("Release sequence was replayed or reused", Client().Refresh());

        // Offline, the last catalog is read from the discovery cache; an unreadable cache reads as none.
        service.Stop();
        try
        {
            Assert.Equal("r2", Client().ReadDiscoverySnapshot()!.Offers.Single(o => o.ProductId == "p1").ReleaseId);
            // A refresh without the service still fails as InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => Client().Refresh());
            // An unterminated JSON object makes the cache unreadable.
            File.WriteAllText(Path.Combine(folder.Root, "state", "release-history", "discovery.json"), "{");
            Assert.Null(Client().ReadDiscoverySnapshot());
        }
        finally { service.Start(); }
    }

    [Fact]
    public async Task SelectsThePatchWithItsBoundDocuments()
    {
        var selected = await Client().SelectPatch("game1", "p1");
        Assert.Equal(("r1", 1L, "game1"), (selected.Descriptor.ReleaseId, selected.Descriptor.ReleaseSequence, selected.Game.GameId));
        Assert.Equal(repository.Offers["p1"].Descriptor.Sha256, selected.DescriptorSha256);
        // The settings schema and manifest are loaded through the descriptor's bound targets;
        // commit1 comes from Patch(1).
        Assert.Equal(("fix-settings", "commit1"), (selected.Settings.SchemaId, selected.Manifest!.SourceCommit));
        Assert.Equal(selected.Descriptor.Files, selected.Manifest.Files);
    }

    [Fact]
    public async Task RefusesPatchDocumentsThatDifferFromTheirOffer()
    {
        var client = Client();
        await Refused("This game has no available patch", client.SelectPatch("game1", "p2"));
        // r0 is not the release currently offered for p1.
        await Refused("The requested release is no longer offered", client.SelectPatch("game1", "p1", "r0"));
        // A descriptor changed in place: unlisted, the verifier refuses it; listed, its offer's digest does.
        var path = repository.Offers["p1"].Descriptor.TargetPath;
        var original = repository.Read(path);
        var tampered = Fx.Utf8(System.Text.Encoding.UTF8.GetString(original).Replace("\"1.0\"", "\"1.1\""));
        // Writing directly, without Put, leaves targets.json listing the original length and
        // digest, so verification of the target fails.
        service.Write("releases/targets/" + path, tampered);
        Assert.StartsWith("Release verification failed (1)", (await Assert.ThrowsAsync<InvalidDataException>(() => client.SelectPatch("game1", "p1"))).Message);
        // Relisted as a target, the changed file passes verification but no longer matches the
        // digest bound in its offer.
        repository.Put(path, tampered);
        await Refused("Authenticated target differs from its release binding", client.SelectPatch("game1", "p1"));
        // An offer the descriptor does not echo.
        repository.Put(path, original);
        // Sequence 2 under a new id, while the descriptor still reads r1.
        Republish(2, o => o with { ReleaseSequence = 2, ReleaseId = "r9" });
        await Refused("Release descriptor differs from its fresh offer", client.SelectPatch("game1", "p1"));
    }

    [Fact]
    public async Task SelectsTheAppReleaseWhenOneIsOffered()
    {
        var client = Client();
        var app = (await client.SelectApp())!.Descriptor;
        Assert.Equal(("app-1", "1.0.1"), (app.ReleaseId, app.Version));
        // app-0 is not the current app release, which is app-1.
        await Refused("The requested app release was replaced", client.SelectApp("app-0"));
        var second = repository.App(2);
        // Re-offers app-2 with the launcher file removed from its file list.
        repository.Offer(second with { Files = [.. second.Files.Where(f => f.Path != "DALRIVEL.Launcher.exe")] }, "app/app-2/descriptor.json");
        repository.Publish(2);
        await Refused("App release lacks its runtime or launcher", client.SelectApp());
        repository.Offers.Remove("dalrivel-app");
        repository.Publish(3);
        // With no app offer, selection returns null rather than failing.
        Assert.Null(await client.SelectApp());
        await Refused("The requested app release is no longer offered", client.SelectApp("app-2"));
    }

    [Fact]
    public async Task AuthenticatesAnEarlierPatchRelease()
    {
        var earlier = repository.Offers["p1"].Descriptor;
        repository.Patch(2);
        repository.Publish(2);
        var client = Client();
        Assert.Equal(1, (await client.HistoricalPatch("game1", "p1", new("r1", earlier))).ReleaseSequence);
        // The descriptor reference is r1's, but the requested release is r2.
        await Refused("Historical recognition descriptor belongs to another release or game", client.HistoricalPatch("game1", "p1", new("r2", earlier)));
        // The claimed digest is r2's descriptor digest, which doesn't match r1's file.
        await Refused("Authenticated target differs from its release binding",
            client.HistoricalPatch("game1", "p1", new("r1", earlier with { Sha256 = repository.Offers["p1"].Descriptor.Sha256 })));
    }

    [Fact]
    public async Task KnowsGamesOffersAndFindsTheGameFolder()
    {
        using var content = DesktopEndpoints.CreateContent();
        // Built without historical recognition; only the catalog lookups are used here.
        var patches = new ConnectedPatches(Client(), content, folder.Log);
        Assert.Null(patches.Snapshot);
        // Before the first refresh, nothing is known and no detection catalogs exist.
        Assert.Empty(patches.DetectionCatalogs("en"));
        await patches.Refresh();
        Assert.Equal(("r1", (SignedOffer?)null), (patches.Offer("game1")!.ReleaseId, patches.Offer("game2")));
        Assert.Equal("hd-1", patches.AssetPacks("game1").Single().ReleaseId);
        Assert.Equal(("game1", (string?)null), (patches.GameForPatch("p1"), patches.GameForPatch("p2")));
        // A link that names no kind is treated as a patch.
        var (gameId, offer) = patches.ResolveInstallLink(new("p1", "r1"));
        Assert.Equal(("game1", "r1"), (gameId, offer.ReleaseId));
        Assert.Equal("hd", patches.ResolveInstallLink(new("hd", "hd-1", InstallProductKind.AssetPack)).Offer.ProductId);
        Assert.Equal("Install link release is no longer offered",
            Assert.Throws<InvalidDataException>(() => patches.ResolveInstallLink(new("p1", "r0"))).Message);
        // hd exists only as an asset pack, so a patch-kind link to it is refused.
        Assert.Equal("Install link target is not a supported signed product",
            Assert.Throws<InvalidDataException>(() => patches.ResolveInstallLink(new("hd", "hd-1"))).Message);

        var catalog = patches.DetectionCatalogs("en").Single();
        // The detection catalog's candidate is the folder's exe, and it carries game0 as a legacy
        // id.
        Assert.Equal((folder.Exe, "game0"), (catalog.Candidate, catalog.LegacyGameIds!.Single()));
        var found = new GameScanner([catalog], folder.Log).Scan([folder.Root], default).Single();
        // Game, build and edition match the repository's b1 fingerprint from the folder's hashes.
        Assert.Equal((folder.Game, "game1", "b1", "Steam"), (found.Folder, found.GameId, found.BuildId, found.Edition));
    }

    [Fact]
    public async Task PlansUpdatesForOlderReceiptsInChosenFolders()
    {
        repository.Patch(2);
        var snapshot = repository.Publish(2);
        // Detection is built from the refreshed generation 2 snapshot.
        var game = new GameScanner(CatalogDiscovery.Map(await Client().Refresh(), "en"), folder.Log).Scan([folder.Root], default).Single();
        Receipt Installed(long? sequence, string gameId = "game1", string state = "Installed") =>
            new(folder.Game, "1.0", state, [], GameId: gameId, ReleaseId: sequence is null ? null : "r" + sequence, ReleaseSequence: sequence, PatchId: "p1");
        var plan = new PatchUpdatePlan("game1", "p1", "r2");
        // A receipt at r1 gets a plan to r2.
        Assert.Equal(plan, PatchUpdatePlanner.Available(snapshot, game, Installed(1)));
        // A receipt under the legacy id with no release also gets a plan.
        Assert.Equal(plan, PatchUpdatePlanner.Available(snapshot, game, Installed(null, "game0")));
        Assert.Null(PatchUpdatePlanner.Available(snapshot, game, Installed(2)));
        // A legacy id that does name a release gets no plan, and neither does the "Pending" state
        // (next line).
        Assert.Null(PatchUpdatePlanner.Available(snapshot, game, Installed(1, "game0")));
        Assert.Null(PatchUpdatePlanner.Available(snapshot, game, Installed(1, state: "Pending")));

        // The chosen folders list holds the game folder with a trailing slash, and it still
        // matches.
        var preferences = new AppPreferences("auto", LogLevel.Info, null, null, true, [folder.Game + "/"], null, false);
        // The same game listed twice yields a single plan.
        Assert.Equal([plan], PatchUpdatePlanner.Automatic(snapshot, [game, game], preferences, _ => Installed(1)));
        // The excluded path differs only in letter case, yet it still excludes the game.
        Assert.Empty(PatchUpdatePlanner.Automatic(snapshot, [game], preferences with { ExcludedGameFolders = [folder.Game.ToUpperInvariant()] }, _ => Installed(1)));
    }
}
