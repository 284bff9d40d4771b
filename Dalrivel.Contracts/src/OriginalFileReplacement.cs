/*
 * Validates rules that let a patch replace original game DLLs, checking them against the
 * compatible build ids, the payload files and the known build fingerprints. Each rule must name a
 * unique .dll and list exactly the compatible builds. It also needs English explanation and
 * evidence, must point to an immutable payload file, and must differ in hash from the original in
 * every compatible build. Finally, no payload file may overwrite any fingerprinted path that no
 * rule declares.
 */
namespace Dalrivel.Contracts;
public sealed record OriginalFileReplacement(string Path, string[] BuildIds, Dictionary<string,string> Explanation, Dictionary<string,string> Evidence) {
    public const string Capability = "original-dll-replacements-v1";
    public static void Validate(OriginalFileReplacement[]? rules, IEnumerable<string> compatibleBuildIds, IEnumerable<ManifestFile> files, IEnumerable<GameBuildDefinition> builds) {
        var compatible = compatibleBuildIds.ToHashSet(StringComparer.Ordinal);
        // ToDictionary throws if two payload paths differ only by case.
        var payload = files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var known = builds.ToArray();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ReleaseDocuments.Require(rules is null || rules.Length <= 32, "Too many original DLL replacements");
        foreach (var rule in rules ?? []) {
            ReleaseDocuments.Require(rule is not null, "Null original DLL replacement");
            PatchImportManifest.ValidatePath(rule.Path); ReleaseDocuments.Require(paths.Add(rule.Path) && rule.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase), "Replacement must name a unique original DLL");
            // SetEquals demands an exact match: with compatible builds {A, B}, a rule listing only
            // A fails.
            ReleaseDocuments.Require(rule.BuildIds is { Length: > 0 and <= 100 } && rule.BuildIds.Distinct().Count() == rule.BuildIds.Length && compatible.SetEquals(rule.BuildIds), "Original DLL replacement must cover every compatible build; split differing layouts into separate releases");
            foreach (var text in new[] { rule.Explanation, rule.Evidence }) ReleaseDocuments.Require(ReleaseDocuments.Localized(text), "Replacement explanation and evidence require English");
            ReleaseDocuments.Require(payload.TryGetValue(rule.Path, out var local) && local.Kind == "immutable", "Replacement must be an immutable payload file");
            foreach (var build in known.Where(b => compatible.Contains(b.BuildId))) {
                // SingleOrDefault throws if a build fingerprints the same path twice.
                var original = build.Fingerprints.SingleOrDefault(f => f.Path.Equals(rule.Path, StringComparison.OrdinalIgnoreCase));
                ReleaseDocuments.Require(original is not null && !original.Sha256.Equals(local.Sha256, StringComparison.OrdinalIgnoreCase), "Replacement requires a distinct original fingerprint for every build");
            }
        }
        // This checks the fingerprints of all known builds, not only the compatible ones.
        ReleaseDocuments.Require(!known.SelectMany(b => b.Fingerprints).Any(f => payload.ContainsKey(f.Path) && !paths.Contains(f.Path)), "Patch payload overwrites an undeclared game identity fingerprint");
    }
}
