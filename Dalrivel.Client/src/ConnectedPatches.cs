/*
 * Turns the signed release catalog snapshot into what the desktop client uses to detect games,
 * pick offers, recognise hand-installed patches, and download or install packages.
 * ConnectedPatches holds the current snapshot, which starts as the one read from disk and is
 * replaced on each Refresh; every query reads that single shared snapshot. Queries return nothing
 * when no snapshot is held. Download and Install each build a transfer rooted in the library's
 * ".archives" folder and pass the work to PatchDelivery.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Client;

public static class CatalogDiscovery
{
    /// <summary>
    /// The snapshot is validated before mapping. Each game yields one Catalog per candidate
    /// executable. Its editions are only the builds with that same executable, with fingerprints
    /// keyed by path ignoring case, so two paths differing only in case make ToDictionary throw.
    /// </summary>
    public static Catalog[] Map(CatalogSnapshot snapshot, string locale)
    {
        ReleaseDocuments.Validate(snapshot);
        return snapshot.Games.SelectMany(game => game.Candidates.Select(candidate =>
        {
            string title = ModSettingsSchema.Localize(game.Title, locale), packageVersion = "";
            var editions = game.Builds
                .Where(build => build.Executable == candidate.Executable).Select(build => new Edition(ModSettingsSchema.Localize(build.Edition, locale), build.ProductName ?? "", build.FileVersion ?? "",
                    build.Fingerprints.ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase), build.BuildId)).ToList();
            var files = new List<PackageFile>();
            return new Catalog(game.GameId, title, packageVersion, editions, files, candidate.Executable, null, candidate.CompanionProcesses, null, null, null, null, game.LegacyGameIds, null, null, false, null, null);
        })).ToArray();
    }
}

public sealed class ConnectedPatches(ReleaseCatalogClient releases, IReleaseAvailability availability, AppLog log,
    HistoricalPatchRecognition? recognition = null, ManagedInstallIndex? installIndex = null)
{
    private readonly ReleaseCatalogClient releases = releases; private readonly IReleaseAvailability availability = availability;
    private readonly AppLog log = log;
    private readonly HistoricalPatchRecognition? recognition = recognition;
    private readonly ManagedInstallIndex? installIndex = installIndex;
    public CatalogSnapshot? Snapshot { get; private set; } = releases.ReadDiscoverySnapshot();
    public async Task Refresh(CancellationToken ct = default)
    {
        var fresh = await releases.Refresh(ct);
        // Recognition data is invalidated when no snapshot was held or the generation changed, so
        // inventories tied to the old catalog are not reused.
        if (Snapshot?.Generation != fresh.Generation) recognition?.Invalidate();
        Snapshot = fresh;
    }

    public SignedOffer? Offer(string gameId)
    {
        // SingleOrDefault throws if two supported games share the id. An unknown or unsupported
        // game leaves game null, so no offer matches.
        CatalogGameDefinition? game = Snapshot?.Games.SingleOrDefault(g => g.GameId == gameId && g.Status == "supported");
        SignedOffer[] offers = Snapshot?.Offers.Where(o => o.Kind == "patch" && game?.PatchIds.Contains(o.ProductId) == true).ToArray() ?? [];
        // An offer is returned only when exactly one patch offer matches; zero or several give
        // null rather than a guess.
        return offers.Length == 1 ? offers[0] : null;
    }

    public SignedOffer[] AssetPacks(string gameId)
    {
        CatalogGameDefinition? game = Snapshot?.Games.SingleOrDefault(g => g.GameId == gameId && g.Status == "supported");
        // Asset packs are also offers of kind "patch", told apart only by appearing in
        // AssetPackIds. A game without that list yields an empty array.
        return Snapshot?.Offers.Where(o => o.Kind == "patch" && (game?.AssetPackIds ?? []).Contains(o.ProductId)).ToArray() ?? [];
    }

    /// <summary>
    /// There is no status filter here, and a patch id listed under two games throws.
    /// </summary>
    public string? GameForPatch(string patchId) => Snapshot?.Games.SingleOrDefault(g => g.PatchIds.Contains(patchId))?.GameId;

    public (string GameId, SignedOffer Offer) ResolveInstallLink(ProductInstallLink link)
    {
        // ToUri is called first and its result discarded, so any exception it raises stops
        // resolution before lookup.
        link.ToUri();
        CatalogGameDefinition game = Snapshot?.Games.SingleOrDefault(g => g.Status == "supported" &&
            (link.Kind == InstallProductKind.AssetPack ? (g.AssetPackIds ?? []).Contains(link.ProductId) : g.PatchIds.Contains(link.ProductId)))
            ?? throw new InvalidDataException("Install link target is not a supported signed product");
        // Snapshot cannot be null here, because a null snapshot leaves game null and the throw
        // above fires.
        var offer = Snapshot!.Offers.SingleOrDefault(o => o.Kind == "patch" && o.ProductId == link.ProductId && o.ReleaseId == link.ReleaseId)
            ?? throw new InvalidDataException("Install link release is no longer offered");
        return (game.GameId, offer);
    }

    public Catalog[] DetectionCatalogs(string locale)
    {
        return Snapshot is null ? [] : CatalogDiscovery.Map(Snapshot, locale);
    }

    public async Task<Dictionary<string, ManualInstallation>> RecognizeManual(IEnumerable<GameInstall> games, CancellationToken ct = default)
    {
        var result = new Dictionary<string, ManualInstallation>(StringComparer.OrdinalIgnoreCase);
        // Without recognition data or a snapshot, nothing is recognised and an empty map is
        // returned.
        if (recognition is null || Snapshot is null) return result;
        foreach (var group in games.Where(g => !g.Missing).GroupBy(g => g.GameId))
        {
            CatalogGameDefinition? game = Snapshot.Games.SingleOrDefault(g => g.GameId == group.Key);
            if (game is null) continue;
            var candidates = new List<GameInstall>();
            foreach (GameInstall install in group)
                try
                {
                    // Only folders without a receipt that have at least one top-level .dll are
                    // inspected. Folders with a receipt are skipped, as are those that cannot be
                    // read.
                    if (FixManager.ReadReceipt(install.Folder) is null && Directory.EnumerateFiles(install.Folder, "*.dll").Any()) candidates.Add(install);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    log.Write(LogLevel.Warning, $"recognition.skipped gameId={game.GameId} error={ex.GetType().Name}");
                }
            if (candidates.Count == 0) continue;
            foreach (string patchId in game.PatchIds)
            {
                // Inventories are loaded once per patch and shared across all candidate folders of
                // the game.
                var inventories = await recognition.Load(game.GameId, patchId, ct);
                foreach (GameInstall copy in candidates)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        ManualInstallation? existing = await Task.Run(() => OfflinePatchRecognizer.Inspect(copy.Folder, inventories, ct), ct);
                        // Results are keyed by folder ignoring case. When several patches match
                        // the same folder, the one later in PatchIds wins.
                        if (existing is not null) result[copy.Folder] = existing;
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                    {
                        log.Write(LogLevel.Warning, $"recognition.skipped gameId={game.GameId} error={ex.GetType().Name}");
                    }
                }
            }
        }
        return result;
    }

    public async Task<IReadOnlyList<StoredPackage>> Download(PackageLibrary library, string gameId, string patchId, string releaseId, string locale, IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
    {
        // The transfer is disposed when the download returns or fails.
        using var transfer = DesktopEndpoints.CreateTransfer(Path.Combine(library.Root, ".archives"), log);
        return await new PatchDelivery(releases, transfer, library, log, availability).Download(gameId, patchId, releaseId, locale, progress, ct);
    }

    public async Task Install(PackageLibrary library, StoredPackage package, GameInstall game, CancellationToken ct = default, string? adoptReleaseId = null, Func<ConflictPlan, Task<bool>>? reviewConflicts = null)
    {
        // The install must be for the package's game, and for its candidate executable when the
        // install records one.
        ReleaseDocuments.Require(game.GameId == package.Catalog.Id && (game.Executable is null || game.Executable == package.Catalog.Candidate), "Downloaded patch does not match the selected game");
        using var transfer = DesktopEndpoints.CreateTransfer(Path.Combine(library.Root, ".archives"), log);
        // Unlike Download, this passes recognition and the install index on to PatchDelivery.
        await new PatchDelivery(releases, transfer, library, log, availability, recognition, installIndex).Install(package, game.Folder, ct, adoptReleaseId, reviewConflicts);
    }
}
