/*
 * Checks inline byte-patch rules against a release's payload files, conflict actions and
 * compatible game builds. Validate first builds lookup sets from its inputs, then walks the rules
 * in order, passing each condition and its message to ReleaseDocuments.Require. A rule names one
 * DLL, the builds it targets, a hex search pattern, and old and new bytes at an offset inside that
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrivel.Contracts;

public sealed record InlinePatch(
    string Path,
    string[] BuildIds,
    string PatternHex,
    int Offset,
    string ExpectedHex,
    string ReplacementHex,
    Dictionary<string, string> Explanation,
    Dictionary<string, string> Evidence)
{
    /// <summary>
    /// Length counts hex characters, so an even length gives whole bytes; uppercase hex is
    /// rejected.
    /// </summary>
    static internal bool IsLowerHex(string value, int min, int max) =>
        value is not null && value.Length >= min && value.Length <= max && value.Length % 2 == 0
            && System.Text.RegularExpressions.Regex.IsMatch(value, "^[a-f0-9]+$");
    public const string Capability = "inline-byte-patches-v1";

    public static void Validate(
        InlinePatch[] rules,
        IEnumerable<string> compatibleBuildIds,
        IEnumerable<ManifestFile> files,
        IEnumerable<GameBuildDefinition> builds,
        IEnumerable<OriginalFileReplacement>? replacements = null,
        IEnumerable<ConflictProfile>? profiles = null,
        IEnumerable<string>? conflicts = null)
    {
        // Build IDs compare case-sensitively, while the path sets ignore case.
        HashSet<string> compatible = compatibleBuildIds.ToHashSet(StringComparer.Ordinal);
        HashSet<string> payload = files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Collects paths used by original-file replacements, by profile actions (both the source
        // and any destination) and by listed conflicts.
        HashSet<string> protectedPaths = (replacements ?? [])
            .Select(r => r.Path)
            .Concat((profiles ?? []).SelectMany(p => p.Actions).SelectMany(a => a.Destination is null
                ? [a.Path]
                : new[] { a.Path, a.Destination }))
            .Concat(conflicts ?? [])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        GameBuildDefinition[] covered = builds.Where(b => compatible.Contains(b.BuildId)).ToArray();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // A null rules array passes this check and the loop treats it as empty.
        ReleaseDocuments.Require(rules is null || rules.Length <= 32, "Too many inline patches");
        foreach (InlinePatch rule in rules ?? [])
        {
            ReleaseDocuments.Require(rule is not null, "Null inline patch");
            PatchImportManifest.ValidatePath(rule.Path);
            ReleaseDocuments.Require(rule.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                && seen.Add(rule.Path) && !payload.Contains(rule.Path) && !protectedPaths.Contains(rule.Path),
                "Inline patch requires a unique DLL outside payload and conflict actions");
            // Needs 1 to 100 distinct IDs equal to the compatible set, so order may differ but a
            // missing or extra build fails.
            ReleaseDocuments.Require(rule.BuildIds is { Length: > 0 and <= 100 }
                && rule.BuildIds.Distinct().Count() == rule.BuildIds.Length
                && compatible.SetEquals(rule.BuildIds), "Inline patch must cover every compatible build; split differing layouts into separate releases");
            foreach (Dictionary<string, string> text in new[] { rule.Explanation, rule.Evidence })
                ReleaseDocuments.Require(ReleaseDocuments.Localized(text), "Inline patch explanation and evidence require English");
            // The pattern is 32 to 256 bytes, and the old and new bytes are 1 to 32 bytes each.
            ReleaseDocuments.Require(IsLowerHex(rule.PatternHex, 64, 512)
                && IsLowerHex(rule.ExpectedHex, 2, 64) && IsLowerHex(rule.ReplacementHex, 2, 64),
                "Invalid inline patch hex");
            byte[] pattern = Convert.FromHexString(rule.PatternHex);
            byte[] old = Convert.FromHexString(rule.ExpectedHex);
            byte[] replacement = Convert.FromHexString(rule.ReplacementHex);
            // Example: a 40-byte pattern with 4 old bytes allows offsets 16 to 20, since 20 + 4 +
            // 16 = 40. The old bytes must sit at that offset in the pattern and must differ from
            // the replacement.
            ReleaseDocuments.Require(old.Length == replacement.Length && !old.SequenceEqual(replacement)
                && rule.Offset >= 16 && rule.Offset + old.Length + 16 <= pattern.Length
                && pattern.AsSpan(rule.Offset, old.Length).SequenceEqual(old),
                "Inline patch requires exact old bytes and 16 context bytes on each side");
            // Each covered build answers whether it fingerprints this path, and exactly one
            // distinct answer means they agree. An empty covered set gives no answers and fails.
            ReleaseDocuments.Require(covered
                .Select(b => b.Fingerprints.Any(f => f.Path.Equals(rule.Path, StringComparison.OrdinalIgnoreCase)))
                .Distinct().ToArray().Length == 1,
                "Inline patch DLL must be fingerprinted in all compatible builds or none");
        }
    }
}
