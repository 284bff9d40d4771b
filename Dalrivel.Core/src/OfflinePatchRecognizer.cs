/*
 * Works out which known patch release was installed by hand in a game folder by hashing its files
 * against patch inventories. It returns null when the folder has a receipt or nothing matches. A
 * local cache shared across all releases hashes each relative path at most once. A release matches
 * when any of its immutable DLLs match, and is complete when all its immutable files match.
 * Complete matches win; otherwise every partial match is reported.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

public static class OfflinePatchRecognizer {
    public static ManualInstallation? Inspect(string folder, IReadOnlyList<ReleaseDescriptor> releases,
        CancellationToken cancellation = default) {
        // A receipt marks the folder as a managed install, so recognition is not attempted.
        if (FixManager.ReadReceipt(folder) != null) return null;
        ReleaseDocuments.Require(releases.Count <= 100,
            "Recognition history exceeds its limit");
        var hashes = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        string? HashOnce(string relative) {
            cancellation.ThrowIfCancellationRequested();
            // Missing files are cached as null, so later lookups skip the disk and never equal a
            // hash.
            if (!hashes.TryGetValue(relative, out var found)) {
                string path = SafePath.Under(folder, relative);
                if (File.Exists(path)) {
                    ReleaseDocuments.Require(new FileInfo(path).Length <= 2_147_483_648L,
                        "Recognition file exceeds its limit");
                    found = GameScanner.Hash(path);
                }
                hashes.Add(relative, found);
            }
            return found;
        }
        bool MatchesOnce(ManifestFile file) => string.Equals(HashOnce(file.Path), file.Sha256,
            StringComparison.OrdinalIgnoreCase);
        var matches = new List<(ReleaseDescriptor Release, string[] Packages, bool Complete)>();
        foreach (ReleaseDescriptor release in releases) {
            cancellation.ThrowIfCancellationRequested();
            ReleaseDocuments.Validate(release);
            ReleaseDocuments.Require(release.Kind == "patch", "Recognition requires patch inventories");
            var immutable = release.Files.Where(f => f.Kind == "immutable").ToArray();
            string[] packages = immutable.Where(f => f.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                .Where(MatchesOnce).Select(f => f.Path).ToArray();
            if (packages.Length != 0) matches.Add((release, packages, immutable.All(MatchesOnce)));
        }
        if (matches.Count == 0) return null;
        // A package shared by distinct releases proves contents, not the unique user-facing version.
        var complete = matches.Where(m => m.Complete).ToArray();
        var selected = complete.Length == 0 ? matches.ToArray() : complete;
        // Versions are deduplicated and joined. For example, complete releases 1.2 and 1.3 give
        // "1.2 / 1.3" and no release id; one selected release also gives its id.
        return new ManualInstallation(string.Join(" / ", selected.Select(m => m.Release.Version).Distinct()),
            selected.SelectMany(m => m.Packages).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            complete.Length != 0, selected.Length == 1 ? selected[0].Release.ReleaseId : null);
    }
}
