/*
 * Decides whether an installed game has exactly one newer patch release to offer, and collects
 * such plans for games in folders opted into automatic patch downloads. Automatic filters the
 * games by normalized folder, calls Available on each one with its receipt, and drops null and
 * duplicate plans.
 */
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Client;
public sealed record PatchUpdatePlan(string GameId, string PatchId, string ReleaseId);

// Deterministic, install-only discovery.
public static class PatchUpdatePlanner
{
    public static PatchUpdatePlan? Available(CatalogSnapshot snapshot, GameInstall game, Receipt? receipt)
    {
        if (snapshot is null || game.Missing || !game.Supported || receipt?.State != "Installed") return null;
        var definition = snapshot.Games.SingleOrDefault(g => g.GameId == game.GameId && g.Status == "supported");
        // Because && binds tighter than ||, a receipt for a different game id is rejected unless
        // it has no ReleaseId and its GameId is one of the definition's legacy ids.
        if (definition is null ||
            receipt.GameId != definition.GameId &&
            (receipt.ReleaseId is not null || definition.LegacyGameIds?.Contains(receipt.GameId, StringComparer.Ordinal) != true)) return null;
        var offers = snapshot.Offers.Where(o => o.Kind == "patch" && definition.PatchIds.Contains(o.ProductId)).ToArray();
        // If no matching patch offer exists, or more than one does, there is no plan.
        if (offers.Length != 1) return null;
        var patch = offers[0];
        // A receipt with no ReleaseId is offered the patch directly. Otherwise it must name the
        // same patch with a strictly older sequence: a receipt at 3 against an offer at 4 gets a
        // plan, but 4 against 4 does not.
        return receipt.ReleaseId is null ||
            receipt.PatchId == patch.ProductId && receipt.ReleaseSequence < patch.ReleaseSequence ?
            new PatchUpdatePlan(definition.GameId, patch.ProductId, patch.ReleaseId) : null;
    }

    public static PatchUpdatePlan[] Automatic(
        CatalogSnapshot snapshot,
        IEnumerable<GameInstall> games,
        AppPreferences preferences,
        Func<GameInstall, Receipt?> receipt)
    {
        // Folders are compared case-insensitively. A folder listed as both enabled and excluded is
        // skipped.
        var enabled = FolderPaths.Distinct(preferences.AutomaticPatchDownloadFolders ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var excluded = FolderPaths.Distinct(preferences.ExcludedGameFolders ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return games.Where(g => enabled.Contains(FolderPaths.Normalize(g.Folder)) && !excluded.Contains(FolderPaths.Normalize(g.Folder)))
            .Select(g => Available(snapshot, g, receipt(g))).OfType<PatchUpdatePlan>().Distinct().ToArray();
    }
}
