using System.Security.Cryptography;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

/// <summary>
/// Applies a catalog's inline byte patches: same-length byte changes in a DLL, found by a unique
/// pattern with the expected old bytes at a fixed offset inside it.
/// </summary>
internal static class InlineBytePatches {
    /// <summary>
    /// Checks the rules against the catalog's builds, payload and conflict actions as a release
    /// manifest would.
    /// </summary>
    public static void Validate(Catalog catalog) => InlinePatch.Validate(catalog.InlinePatches ?? [],
        catalog.Editions.Select(e => e.BuildId).OfType<string>(), catalog.Files.Select(f =>
            new ManifestFile(f.Path, 0, f.Sha256, f.Kind)), catalog.Editions.Select(e =>
            new GameBuildDefinition(e.BuildId ?? "", catalog.Candidate, new Dictionary<string, string> { ["en"] = e.Name },
            e.Hashes.Select(f => new BuildFingerprint(f.Key, f.Value)).ToArray(),
            new BuildValidation("identity-only", new Dictionary<string, string> { ["en"] = "Catalog adapter" }))),
        catalog.OriginalFileReplacements, catalog.ConflictProfiles, catalog.Conflicts);

    /// <summary>
    /// The SHA-256 the file would have after the rule, without writing it.
    /// </summary>
    public static string PatchedHash(string path, InlinePatch rule) => Convert.ToHexString(SHA256.HashData(Apply(File.ReadAllBytes(path), rule)));

    /// <summary>
    /// Writes the replacement bytes in place.
    /// </summary>
    public static void Patch(string path, InlinePatch rule) {
        var bytes = Apply(File.ReadAllBytes(path), rule);
        using var output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
        output.Write(bytes); output.Flush(true);
    }

    /// <summary>
    /// Whether a changed DLL is this game's recorded inline-patch result of its saved original.
    /// </summary>
    public static bool MatchesManaged(string folder, Catalog catalog, Edition edition, string path,
            string? originalHash, string? currentHash, Receipt? receipt) {
        // Only a schema-2 installed receipt of this game whose catalog patches this path and build
        // can vouch for the file.
        if (receipt is not { State: "Installed", SchemaVersion: 2, InstalledCatalog: Catalog installed }
            || receipt.GameId != catalog.Id || !installed.Matches(receipt) || edition.BuildId is null) return false;
        var rule = installed.InlinePatches?.SingleOrDefault(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase) && r.BuildIds.Contains(edition.BuildId));
        var entry = receipt.Files.SingleOrDefault(f => f.Active && f.Kind == "inline-byte-patch" && f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (rule is null || entry is null || !Equal(entry.BeforeHash, originalHash) || !Equal(entry.InstalledHash, currentHash)) return false;
        var backup = SafePath.Under(folder, ".dalrivel-backup/originals/" + path);
        if (!File.Exists(backup)) return false;
        try { return Equal(GameScanner.Hash(backup), originalHash) && Equal(PatchedHash(backup, rule), currentHash); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
    }

    static byte[] Apply(byte[] bytes, InlinePatch rule) {
        var pattern = Convert.FromHexString(rule.PatternHex);
        var expected = Convert.FromHexString(rule.ExpectedHex);
        var replacement = Convert.FromHexString(rule.ReplacementHex);
        var at = bytes.AsSpan().IndexOf(pattern);
        // The pattern must occur exactly once, so the patch can never land in the wrong place.
        if (at < 0 || bytes.AsSpan(at + 1).IndexOf(pattern) >= 0) throw new InvalidDataException("Inline patch pattern is missing or not unique");
        if (rule.Offset < 0 || rule.Offset + expected.Length > pattern.Length || !bytes.AsSpan(at + rule.Offset, expected.Length).SequenceEqual(expected))
            throw new InvalidDataException("Inline patch bytes differ");
        replacement.CopyTo(bytes.AsSpan(at + rule.Offset));
        return bytes;
    }

    static bool Equal(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
