using Dalrivel.Client;
using Dalrivel.Contracts;
using static Dalrivel.Tests.Fx;

namespace Dalrivel.Tests.Client;

/// <summary>
/// A release repository published to the stand-in service's data folder as the verifier stand-in
/// reads it: each target under releases/targets/, its length and SHA-256 in
/// releases/metadata/targets.json. The catalog lists the GameFolder's game (patch p1, asset pack
/// hd, legacy id game0) and the offers set by Patch, App and Offer; Publish makes a generation of them.
/// </summary>
public sealed class ReleaseRepository(ServiceFixture service, GameFolder folder)
{
    public const string Targets = "https://static.portal.example/releases/targets/";
    private readonly Dictionary<string, object> listed = [];
    /// <summary>The offers of the next generation, by product.</summary>
    public readonly Dictionary<string, SignedOffer> Offers = [];

    public CatalogGameDefinition Game => new("game1", En("Game"), "supported", [new(folder.Exe, [])],
        [new("b1", folder.Exe, En("Steam"), [.. folder.Edition.Hashes.Select(h => new BuildFingerprint(h.Key, h.Value))], new("tested", En("ok")))],
        ["p1"], ["game0"], ["hd"]);

    /// <summary>Writes a static file of the repository and lists it as a target.</summary>
    public TargetReference Put(string path, byte[] bytes)
    {
        service.Write("releases/targets/" + path, bytes);
        listed[path] = new { length = bytes.Length, sha256 = Sha(bytes) };
        service.Write("releases/metadata/targets.json", new { targets = listed });
        return new(path, new Uri(Targets + path), bytes.Length, Sha(bytes));
    }

    public byte[] Read(string path) => System.IO.File.ReadAllBytes(Path.Combine(service.Data, "releases", "targets", path));

    /// <summary>Publishes a descriptor and offers it from the next generation.</summary>
    public ReleaseDescriptor Offer(ReleaseDescriptor descriptor, string path)
    {
        Offers[descriptor.ProductId] = new(descriptor.ProductId, descriptor.Kind, descriptor.Channel, descriptor.ReleaseId,
            descriptor.ReleaseSequence, Put(path, Json(descriptor)));
        return descriptor;
    }

    /// <summary>
    /// Patch release n of p1, "r{n}" (GameFolder.Plain's payload): its zip of the payload, settings
    /// schema, diagnostics profile, manifest and descriptor.
    /// </summary>
    public (ReleaseDescriptor Descriptor, Dictionary<string, byte[]> Payload) Patch(int release)
    {
        var (id, payload) = ("r" + release, new Dictionary<string, byte[]>());
        var settings = folder.Plain(release, payload).Settings!;
        var descriptor = GameFolder.Descriptor(id, release, payload);
        var manifest = new PatchImportManifest(1, Game with { AssetPackIds = null }, "p1", id, descriptor.Version, 1, release, ["b1"],
            descriptor.Files, "commit" + release, Settings: settings);
        var profile = new DiagnosticsProfile(1, "fix-diagnostics", En("Send the log"), settings.SchemaId, [new("vsync", "0")],
            [new("logs", "*.log", 65536)], 5, 1 << 20);
        var folderPath = "patches/p1/" + id + "/";
        return (Offer(descriptor with
        {
            Artifacts = [new("patch", Put(folderPath + "patch.zip", Zip(payload.Select(p => (p.Key, p.Value)))))],
            SettingsSchema = Put(folderPath + "settings.json", Json(settings)),
            DiagnosticsProfile = Put(folderPath + "diagnostics.json", Json(profile)),
            PatchManifest = Put(folderPath + "manifest.json", Json(manifest)),
        }, folderPath + "descriptor.json"), payload);
    }

    /// <summary>App release n, "app-{n}" (RuntimeReleases' files): its installer, update zip and descriptor.</summary>
    public ReleaseDescriptor App(int release)
    {
        var (built, archive) = RuntimeReleases.Build(RuntimeReleases.Temp(), "app-" + release, release);
        var folderPath = "app/" + built.ReleaseId + "/";
        return Offer(built with
        {
            Artifacts = [new("installer", Put(folderPath + "setup.exe", [1])), new("update", Put(folderPath + "update.zip", System.IO.File.ReadAllBytes(archive)))]
        }, folderPath + "descriptor.json");
    }

    /// <summary>
    /// Generation g of the current offers: the snapshot, the asset catalog adding the hd pack's offer
    /// (only the offer: the pack is not a release these tests select) and the index.
    /// </summary>
    public CatalogSnapshot Publish(long generation, bool assets = true)
    {
        var at = DateTimeOffset.UnixEpoch.AddDays(generation);
        var snapshot = new CatalogSnapshot(1, generation, at, [Game], [.. Offers.Values]);
        var reference = Put($"catalog/snapshot-{generation}.json", Json(snapshot));
        if (assets) Put(AssetCatalog.Target(generation), Json(snapshot with
        {
            Offers = [.. snapshot.Offers, new("hd", "patch", "stable", "hd-1", 1, Put("assets/hd/hd-1.json", Utf8("{}")))]
        }));
        Put(ReleaseCatalogClient.IndexTarget, Json(new CatalogIndex(1, generation, at, reference)));
        return snapshot;
    }
}
