/*
 * Refreshes a release catalog from a document source and checks each step against locally stored
 * history before any patch or app release is chosen from it. Refresh reads the fixed index,
 * fetches the snapshot it names through Bound, and records it so that generations and per-product
 * release sequences can only move forward. It then swaps in an optional asset catalog and writes a
 * discovery cache that ReadDiscoverySnapshot can load later without the source. SelectPatch and
 * SelectApp call Refresh first, then fetch the chosen offer's descriptor and require it to agree
 * with that offer. History, lock and cache files all live under stateDirectory.
 */
using Dalrivel.Contracts;
using Dalrivel.Core;
using System.Security.Cryptography;
using System.Text.Json;
namespace Dalrivel.Client;

/// <summary>
/// Holds no state in memory between calls; anything carried from one refresh to the next goes
/// through files in stateDirectory.
/// </summary>
public sealed class ReleaseCatalogClient(IReleaseDocumentSource source, string stateDirectory, AppLog log)
{
    /// <summary>
    /// 5 MiB (5 × 1024 × 1024), the size limit for the index, snapshots, descriptors, history and
    /// cache files read here.
    /// </summary>
    private const int MaximumDocumentBytes = 5242880;
    /// <summary>
    /// 512 KiB, used only for the diagnostics profile in SelectPatch.
    /// </summary>
    private const int MaximumDiagnosticsBytes = 524288;
    private const string CatalogHistory = "catalog-history";
    private const string AssetCatalogHistory = "asset-catalog-history";
    private const string CatalogHistoryLock = "catalog-history.lock";
    private const string DiscoveryCache = "discovery.json";
    private const string PatchKind = "patch";
    private const string AppKind = "app";
    private const string AppProduct = "dalrivel-app";
    private const string ConfigurationFileKind = "configuration-template";
    /// <summary>
    /// A descriptor whose MinimumClientProtocol is above this value is rejected in SelectPatch.
    /// </summary>
    private const int CurrentClientProtocol = 1;
    /// <summary>
    /// A patch descriptor passes only if every capability it requires appears in this set; ordinal
    /// comparison makes the names case-sensitive.
    /// </summary>
    private static readonly HashSet<string> SupportedCapabilities = new(StringComparer.Ordinal)
    {
        "optional-asset-packs-v1", "moggapack-data-v1", "patch-transactions-v2", "ini-add-missing-v1",
        "mod-settings-v1", "conflict-plans-v1", "large-address-aware-v1", "inline-byte-patches-v1",
        "original-dll-replacements-v1", "private-patch-transfers-v1"
    };
    public const string IndexTarget = "catalog/index.json";
    public async Task<CatalogSnapshot> Refresh(CancellationToken cancellation = default)
    {
        var indexDocument = await source.Read(IndexTarget, cancellation);
        // The source reports which path it served, so a reply for another path is rejected even if
        // it parses.
        ReleaseDocuments.Require(indexDocument.TargetPath == IndexTarget, "Unexpected catalog index target");
        var index = ReleaseDocuments.Read<CatalogIndex>(indexDocument.Bytes.Span, MaximumDocumentBytes);
        ReleaseDocuments.Validate(index);
        var catalogDocument = await Bound(index.Snapshot, cancellation);
        var catalog = ReleaseDocuments.Read<CatalogSnapshot>(catalogDocument.Bytes.Span, MaximumDocumentBytes);
        ReleaseDocuments.Validate(catalog);
        // Index and snapshot must share generation and publish time, which ties the snapshot to
        // this exact index.
        ReleaseDocuments.Require(catalog.Generation == index.Generation && catalog.PublishedAt == index.PublishedAt,
            "Catalog generation differs from index");
        // Recorded before the optional asset catalog is looked at, so a replayed main catalog
        // throws here and nothing is cached.
        Record(catalog, catalogDocument.Bytes.Span);
        var assetDocument = await source.ReadOptional(AssetCatalog.Target(index.Generation), cancellation);
        if (assetDocument != null)
        {
            // Only checked when the source returned a document; a null result skips the whole
            // asset step.
            ReleaseDocuments.Require(assetDocument.TargetPath == AssetCatalog.Target(index.Generation),
                "Unexpected optional catalog target");
            var assetSnapshot = ReleaseDocuments.Read<CatalogSnapshot>(assetDocument.Bytes.Span, MaximumDocumentBytes);
            // The asset snapshot is checked against the main catalog, then tracked in its own
            // history file so its generation rules do not mix with the main one.
            AssetCatalog.Validate(catalog, assetSnapshot);
            Record(assetSnapshot, assetDocument.Bytes.Span, AssetCatalogHistory);
            // From here on, the cache and the caller get the asset snapshot in place of the main
            // catalog.
            catalog = assetSnapshot;
        }
        // A failed cache write is only logged, so Refresh still returns the catalog.
        SaveDiscoverySnapshot(catalog);
        log.Write(LogLevel.Info, $"release.catalog_ready operationId={Guid.NewGuid():N} generation={catalog.Generation} " +
            $"games={catalog.Games.Length} offers={catalog.Offers.Length}");
        return catalog;
    }
    public CatalogSnapshot? ReadDiscoverySnapshot()
    {
        // Returns null when the file is missing or one of the caught exception types occurs; any
        // other exception still propagates. The cached snapshot is validated but not compared with
        // the history files.
        try
        {
            var file = SafePath.Under(FolderPaths.Normalize(stateDirectory), DiscoveryCache);
            if (!File.Exists(file)) return null;
            // Checking the length first avoids reading an oversized file; the exception it throws
            // is caught below and turns into null.
            if (new FileInfo(file).Length > MaximumDocumentBytes)
                throw new InvalidDataException("Discovery cache exceeds its limit");
            var snapshot = ReleaseDocuments.Read<CatalogSnapshot>(File.ReadAllBytes(file), MaximumDocumentBytes);
            ReleaseDocuments.Validate(snapshot);
            return snapshot;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or
            JsonException or ArgumentException)
        {
            log.Write(LogLevel.Info, "release.discovery_cache_unavailable error=" + error.GetType().Name);
            return null;
        }
    }
    private void SaveDiscoverySnapshot(CatalogSnapshot snapshot)
    {
        try
        {
            var folder = FolderPaths.Normalize(stateDirectory);
            SafePath.NoLinks(folder);
            Directory.CreateDirectory(folder);
            var file = SafePath.Under(folder, DiscoveryCache);
            // Writing to a .tmp file and moving it over the cache keeps the cache from being
            // written in place; Flush(true) pushes the data to disk before the move.
            var staging = SafePath.Under(folder, DiscoveryCache + ".tmp");
            using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(output, snapshot, PatchImportManifest.Json);
                output.Flush(true);
            }
            File.Move(staging, file, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            log.Write(LogLevel.Info, "release.discovery_cache_write_failed error=" + error.GetType().Name);
        }
    }
    /// <summary>
    /// Enforces that catalog generations and release sequences do not go backwards, throwing
    /// through Require on any violation; the history file is only rewritten after every check has
    /// passed.
    /// </summary>
    private void Record(
        CatalogSnapshot catalog,
        ReadOnlySpan<byte> bytes,
        string history = CatalogHistory)
    {
        var folder = FolderPaths.Normalize(stateDirectory);
        SafePath.NoLinks(folder);
        Directory.CreateDirectory(folder);
        // Held open with FileShare.None until the method returns, so a second Record, even from
        // another process, gets an IOException instead of interleaving reads and writes of the
        // history.
        using var _ = new FileStream(SafePath.Under(folder, CatalogHistoryLock),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var file = SafePath.Under(folder, history + ".json");
        // Hashing the raw bytes lets the same generation be seen again only when the document is
        // byte-identical.
        var digest = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (File.Exists(file) && new FileInfo(file).Length > MaximumDocumentBytes)
            throw new InvalidDataException("Catalog history exceeds its limit");
        SeenCatalog? previous = File.Exists(file)
            ? ReleaseDocuments.Read<SeenCatalog>(File.ReadAllBytes(file), MaximumDocumentBytes)
            : null;
        // Offers are the authenticated current state. Releases contain every identity ever accepted so DALRIVEL can
        // distinguish a newer replacement from an archived release that was briefly offered again during rollback.
        var offers = previous?.Offers
            ?? new Dictionary<string, SeenOffer>(StringComparer.Ordinal);
        // History without a Releases map is rebuilt from its offers, e.g. offer "p" → (3, "r1",
        // "abc") becomes release "r1" → ("p", 3, "abc").
        var releases = previous?.Releases ?? offers.ToDictionary(
            pair => pair.Value.ReleaseId, pair => new SeenRelease(pair.Key, pair.Value.Sequence, pair.Value.DescriptorSha256),
            StringComparer.Ordinal);
        // With stored generation 7 and digest X, generation 8 passes, generation 7 with digest X
        // passes, and generation 7 with another digest, or generation 6, throws.
        if (previous is not null) ReleaseDocuments.Require(catalog.Generation > previous.Generation ||
            (catalog.Generation == previous.Generation && digest == previous.Sha256),
            "Catalog generation was replayed or reused");
        foreach (var offer in catalog.Offers)
        {
            var candidate = new SeenRelease(offer.ProductId, offer.ReleaseSequence, offer.Descriptor.Sha256);
            // A release id seen before must keep the same product, sequence and descriptor hash,
            // because record equality compares all three.
            if (releases.TryGetValue(offer.ReleaseId, out var old))
                ReleaseDocuments.Require(old == candidate, "An immutable release identity was reused");
            // If product "p" is stored at sequence 4 as "r4", sequence 5 passes, sequence 4 passes
            // only with "r4" and the same hash, and sequence 3 throws.
            if (offers.TryGetValue(offer.ProductId, out var current))
                ReleaseDocuments.Require(offer.ReleaseSequence > current.Sequence ||
                    (offer.ReleaseSequence == current.Sequence && offer.ReleaseId == current.ReleaseId &&
                    offer.Descriptor.Sha256 == current.DescriptorSha256),
                    "Release sequence was replayed or reused");
            // Products missing from this catalog keep their stored entries, because offers starts
            // from the previous map.
            offers[offer.ProductId] = new(offer.ReleaseSequence, offer.ReleaseId, offer.Descriptor.Sha256);
            releases[offer.ReleaseId] = candidate;
        }
        // The file written here always includes Releases, so the rebuild at the top of this method
        // is only used for history that lacks it.
        var seen = new SeenCatalog(catalog.Generation, digest, offers, releases);
        var staging = SafePath.Under(folder, history + ".json.tmp");
        using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(output, seen, PatchImportManifest.Json);
            output.Flush(true);
        }
        File.Move(staging, file, true);
    }
    /// <summary>
    /// Fails through Require or InvalidDataException rather than returning null; SingleOrDefault
    /// also throws if more than one game or offer matches.
    /// </summary>
    public async Task<SelectedPatchRelease> SelectPatch(string gameId, string patchId, string? requestedReleaseId = null,
        CancellationToken cancellation = default)
    {
        ReleaseDocuments.Require(ReleaseDocuments.Id(gameId) && ReleaseDocuments.Id(patchId) &&
            (requestedReleaseId == null || ReleaseDocuments.Id(requestedReleaseId)), "Invalid requested release identity");
        var catalog = await Refresh(cancellation);
        // The patch may be listed either among the game's patch ids or among its asset pack ids; a
        // missing asset pack list counts as empty.
        var game = catalog.Games.SingleOrDefault(g => g.GameId == gameId && g.Status == "supported" &&
            (g.PatchIds.Contains(patchId) || (g.AssetPackIds ?? []).Contains(patchId)))
            ?? throw new InvalidDataException("This game has no available patch");
        var offer = catalog.Offers.SingleOrDefault(o => o.Kind == PatchKind && o.ProductId == patchId)
            ?? throw new InvalidDataException("This patch is no longer offered for installation");
        ReleaseDocuments.Require(requestedReleaseId == null || requestedReleaseId == offer.ReleaseId,
            "The requested release is no longer offered");
        var descriptorDocument = await Bound(offer.Descriptor, cancellation);
        var descriptor = ReleaseDocuments.Read<ReleaseDescriptor>(descriptorDocument.Bytes.Span, MaximumDocumentBytes);
        ReleaseDocuments.Validate(descriptor);
        ReleaseDocuments.Require(descriptor.Kind == PatchKind && descriptor.ProductId == patchId &&
            descriptor.GameId == gameId && descriptor.ReleaseId == offer.ReleaseId &&
            descriptor.ReleaseSequence == offer.ReleaseSequence && descriptor.Channel == offer.Channel,
            "Release descriptor differs from its fresh offer");
        // The descriptor carries an AssetPack exactly when the catalog lists this id as an asset
        // pack for the game.
        ReleaseDocuments.Require((descriptor.AssetPack != null) ==
            (game.AssetPackIds ?? []).Contains(patchId), "Asset pack category differs from signed catalog");
        ReleaseDocuments.Require(descriptor.MinimumClientProtocol <= CurrentClientProtocol &&
            descriptor.RequiredCapabilities.All(SupportedCapabilities.Contains), "This patch requires a newer DALRIVEL app");
        // Every compatible build id must be a known build of the game; an empty list passes.
        ReleaseDocuments.Require(descriptor.CompatibleBuildIds.All(id => game.Builds.Any(b => b.BuildId == id)),
            "Release refers to an unknown game build");
        var settingsDocument = await Bound(descriptor.SettingsSchema, cancellation);
        var settings = ModSettingsSchema.Read(settingsDocument.Bytes.Span);
        // Each settings file must match, case-insensitively, a descriptor file of kind
        // configuration-template.
        ReleaseDocuments.Require(settings.Files.All(file => descriptor.Files.Any(f =>
            f.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase) && f.Kind == ConfigurationFileKind)),
            "Settings references an unowned INI file");
        var diagnosticsDocument = await Bound(descriptor.DiagnosticsProfile, cancellation);
        // The parsed profile is only validated against the settings and then discarded.
        ReleaseDocuments.Read<DiagnosticsProfile>(diagnosticsDocument.Bytes.Span, MaximumDiagnosticsBytes).Validate(settings);
        PatchImportManifest? patchManifest = null;
        if (descriptor.PatchManifest != null)
        {
            var patchDocument = await Bound(descriptor.PatchManifest, cancellation);
            patchManifest = PatchImportManifest.Read(patchDocument.Bytes.Span);
            // AssetPack and Settings are compared by serializing both sides to JSON and
            // deep-comparing them; files and build ids are compared as sets, so order and
            // duplicates do not matter.
            ReleaseDocuments.Require(patchManifest.ReleaseId == descriptor.ReleaseId &&
                patchManifest.PatchId == descriptor.ProductId && patchManifest.Game.GameId == gameId &&
                JsonElement.DeepEquals(JsonSerializer.SerializeToElement(patchManifest.AssetPack, PatchImportManifest.Json),
                    JsonSerializer.SerializeToElement(descriptor.AssetPack, PatchImportManifest.Json)) &&
                patchManifest.Files.ToHashSet().SetEquals(descriptor.Files) &&
                patchManifest.CompatibleBuildIds.ToHashSet(StringComparer.Ordinal).SetEquals(descriptor.CompatibleBuildIds) &&
                JsonElement.DeepEquals(JsonSerializer.SerializeToElement(patchManifest.Settings, PatchImportManifest.Json),
                    JsonSerializer.SerializeToElement(settings, PatchImportManifest.Json)),
                "Signed patch manifest differs from the offered release");
        }
        // The offer's descriptor hash is returned alongside the parsed descriptor.
        return new SelectedPatchRelease(game, descriptor, settings, offer.Descriptor.Sha256, patchManifest);
    }
    /// <summary>
    /// Returns null only when no app offer exists and no release was requested; a requested release
    /// that is missing or replaced throws.
    /// </summary>
    public async Task<SelectedAppRelease?> SelectApp(string? requestedReleaseId = null, CancellationToken cancellation = default)
    {
        ReleaseDocuments.Require(requestedReleaseId == null || ReleaseDocuments.Id(requestedReleaseId), "Invalid requested app identity");
        var catalog = await Refresh(cancellation);
        var offer = catalog.Offers.SingleOrDefault(o => o.Kind == AppKind && o.ProductId == AppProduct);
        if (offer == null)
        {
            ReleaseDocuments.Require(requestedReleaseId == null, "The requested app release is no longer offered");
            return null;
        }
        ReleaseDocuments.Require(requestedReleaseId == null || requestedReleaseId == offer.ReleaseId,
            "The requested app release was replaced");
        var descriptorDocument = await Bound(offer.Descriptor, cancellation);
        var descriptor = ReleaseDocuments.Read<ReleaseDescriptor>(descriptorDocument.Bytes.Span, MaximumDocumentBytes);
        // App descriptors are checked by RuntimeSlots.ValidateRelease instead of
        // ReleaseDocuments.Validate.
        RuntimeSlots.ValidateRelease(descriptor);
        ReleaseDocuments.Require(descriptor.ReleaseId == offer.ReleaseId && descriptor.ReleaseSequence == offer.ReleaseSequence &&
            descriptor.Channel == offer.Channel, "App descriptor differs from its fresh offer");
        return new SelectedAppRelease(descriptor);
    }
    /// <summary>
    /// Fetches a descriptor straight from the caller's reference without refreshing the catalog or
    /// checking history, so it works for releases that are no longer offered.
    /// </summary>
    public async Task<ReleaseDescriptor> HistoricalPatch(string gameId, string patchId, ReleaseReference reference,
        CancellationToken cancellation = default)
    {
        ReleaseDocuments.Require(ReleaseDocuments.Id(gameId) && ReleaseDocuments.Id(patchId) && ReleaseDocuments.Id(reference.ReleaseId),
            "Invalid recognition identity");
        var document = await Bound(reference.Descriptor, cancellation);
        var descriptor = ReleaseDocuments.Read<ReleaseDescriptor>(document.Bytes.Span, MaximumDocumentBytes);
        ReleaseDocuments.Validate(descriptor);
        ReleaseDocuments.Require(descriptor.Kind == PatchKind && descriptor.GameId == gameId &&
            descriptor.ProductId == patchId && descriptor.ReleaseId == reference.ReleaseId,
            "Historical recognition descriptor belongs to another release or game");
        return descriptor;
    }
    /// <summary>
    /// Every document fetched by reference goes through here: the reference is validated first,
    /// then the returned path and bytes are matched against it.
    /// </summary>
    private async Task<AuthenticatedDocument> Bound(TargetReference reference, CancellationToken cancellation)
    {
        ReleaseDocuments.Validate(reference, true);
        var document = await source.Read(reference.TargetPath, cancellation);
        ReleaseDocuments.Match(reference, document.TargetPath, document.Bytes.Span);
        return document;
    }
    /// <summary>
    /// The latest accepted release per product id, keyed in SeenCatalog.Offers.
    /// </summary>
    private sealed record SeenOffer(long Sequence, string ReleaseId, string DescriptorSha256);
    // Identity must not be transferable between products or release sequences.
    private sealed record SeenRelease(string ProductId, long Sequence, string DescriptorSha256);
    /// <summary>
    /// Releases is nullable so that history files lacking it can still be read.
    /// </summary>
    private sealed record SeenCatalog(
        long Generation,
        string Sha256,
        Dictionary<string, SeenOffer> Offers,
        Dictionary<string, SeenRelease>? Releases = null);
}
