/*
 * Decides whether an installed file is a managed replacement whose original is still safely
 * stored. Validate adapts catalog files and editions into release shapes for
 * OriginalFileReplacement checks. MatchesManaged needs an installed schema-2 receipt for the same
 * game whose catalog declares a replacement for the edition's build. It then requires a consistent
 * hash chain across receipt, catalog, current file and backup.
 */
using System.Text.Json;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

internal static class OriginalDlls {
    /// <summary>
    /// Editions lacking a BuildId drop out of the build list but get an empty id as definitions;
    /// file sizes are passed as 0.
    /// </summary>
    public static void Validate(Catalog catalog) => OriginalFileReplacement.Validate(catalog.OriginalFileReplacements,
        catalog.Editions.Select(e => e.BuildId).OfType<string>(), catalog.Files.Select(f =>
            new ManifestFile(f.Path, 0, f.Sha256, f.Kind)), catalog.Editions.Select(e =>
            new GameBuildDefinition(e.BuildId ?? "", catalog.Candidate, new Dictionary<string, string> { ["en"] = e.Name },
            e.Hashes.Select(f => new BuildFingerprint(f.Key, f.Value)).ToArray(),
            new BuildValidation("identity-only", new Dictionary<string, string> { ["en"] = "Catalog adapter" }))));

    public static bool MatchesManaged(string folder, Catalog catalog, Edition edition, string path,
            string? originalHash, string? currentHash, Receipt? receipt) {
        if (receipt is not
            {
                State: "Installed",
                SchemaVersion: 2,
                InstalledCatalog: Catalog receiptCatalog,
                GameId: var scopedGame
            }
            || scopedGame != catalog.Id || !receiptCatalog.Matches(receipt))
            return false;
        OriginalFileReplacement? replacement = receiptCatalog.OriginalFileReplacements?.SingleOrDefault(r =>
            r.Path.Equals(path, StringComparison.OrdinalIgnoreCase) && r.BuildIds.Contains(edition.BuildId));
        if (replacement == null) return false;
        Validate(receiptCatalog);
        BackupEntry? previous = receipt.Files.SingleOrDefault(f => f.Active && f.Kind == "immutable" &&
            f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        PackageFile? installed = receiptCatalog.Files.SingleOrDefault(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        // Backup before-hash must equal the original hash, while recorded installed hash, catalog
        // hash and current hash must all agree.
        if (previous?.BeforeHash == null || installed == null ||
            !Equal(previous.BeforeHash, originalHash) || !Equal(previous.InstalledHash, installed.Sha256) ||
            !Equal(currentHash, installed.Sha256)) return false;
        // Stored originals live under .dalrivel-backup/originals with the same relative path.
        string stored = SafePath.Under(folder, ".dalrivel-backup/originals/" + path);
        return File.Exists(stored) && Equal(GameScanner.Hash(stored), originalHash);
    }

    static bool Equal(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
