/*
 * Opens a downloaded patch zip and checks its size, hash and inspected manifest against the signed
 * release descriptor and game catalog in the selection. The file and its zip reader stay open only
 * if every check passes. Providers turns the verified manifest into one package provider per
 * matching game executable. All providers read from the same shared zip, so they work only until
 * Dispose closes the archive and stream. Any failed check throws and releases the file handle.
 */
using System.IO.Compression;
using System.Text.Json;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Client;

public sealed class VerifiedPatchArchive : IDisposable
{
    readonly FileStream stream;
    readonly ZipArchive archive;
    readonly SelectedPatchRelease selection;
    readonly Dalrivel.Contracts.PatchImportManifest manifest;

    VerifiedPatchArchive(FileStream stream, SelectedPatchRelease selection, Dalrivel.Contracts.PatchImportManifest manifest)
    {
        this.stream = stream;
        // leaveOpen is true, so disposing the zip reader does not close the stream; Dispose closes
        // both itself.
        archive = new(stream, ZipArchiveMode.Read, true);
        this.selection = selection;
        this.manifest = manifest;
    }

    public static async Task<VerifiedPatchArchive> Open(string path, SelectedPatchRelease selection, CancellationToken cancellation = default)
    {
        SafePath.NoLinks(path);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Inspection works from the path, separately from the stream opened above, and returns
            // the length, SHA-256 and manifest checked below.
            var inspected = await PatchAuthoringValidator.Inspect(path, cancellation, selection.Manifest);
            var imported = inspected.Manifest;
            var release = selection.Descriptor;
            // Single throws unless the descriptor lists exactly one artifact with the patch role.
            var artifact = release.Artifacts.Single(a => a.Role == "patch").Target;
            ReleaseDocuments.Require(inspected.Length == artifact.Length && inspected.Sha256 == artifact.Sha256, "Patch archive differs from authenticated artifact");
            // Build id lists are compared as ordinal sets, so order and repeats are ignored; file
            // entries are compared as sets using their own equality.
            ReleaseDocuments.Require(imported.Game.GameId == selection.Game.GameId && imported.PatchId == release.ProductId && imported.ReleaseId == release.ReleaseId && imported.ReleaseSequence == release.ReleaseSequence && imported.Version == release.Version && imported.Revision == release.Revision && imported.CompatibleBuildIds.ToHashSet(StringComparer.Ordinal).SetEquals(release.CompatibleBuildIds) && imported.Files.ToHashSet().SetEquals(release.Files), "Patch manifest differs from authenticated descriptor");
            ReleaseDocuments.Require(Equivalent(imported.AssetPack, release.AssetPack), "Asset pack metadata differs from signed descriptor");
            // Settings must be present in the manifest, so a null schema fails even if the binding
            // is also null.
            ReleaseDocuments.Require(imported.Settings is not null && Equivalent(imported.Settings, selection.Settings), "Patch INI schema differs from its signed binding");
            // Each optional feature the manifest uses (replacements, conflict profiles, LAA,
            // inline patches) needs its capability in the signed release; a null or empty feature
            // list needs nothing.
            ReleaseDocuments.Require(imported.OriginalFileReplacements is not { Length: > 0 } || release.RequiredCapabilities.Contains("original-dll-replacements-v1"), "Original DLL replacement capability is missing");
            ReleaseDocuments.Require(imported.ConflictProfiles is not { Length: > 0 } || release.RequiredCapabilities.Contains("conflict-plans-v1"), "Conflict profile capability is missing");
            ReleaseDocuments.Require(imported.LAA != true || release.RequiredCapabilities.Contains("large-address-aware-v1"), "LAA capability is missing");
            ReleaseDocuments.Require(imported.InlinePatches is not { Length: > 0 } || release.RequiredCapabilities.Contains("inline-byte-patches-v1"), "Inline patch capability is missing");
            // A null alias list on either side counts as empty.
            ReleaseDocuments.Require((imported.Game.LegacyGameIds ?? []).ToHashSet(StringComparer.Ordinal).SetEquals(selection.Game.LegacyGameIds ?? []), "Legacy migration aliases differ from the signed catalog");
            // For every compatible build, Single throws if either the manifest or the catalog
            // lacks that build id or lists it twice; only then are the executable and fingerprint
            // set compared.
            foreach (var id in release.CompatibleBuildIds)
            {
                var build = imported.Game.Builds.Single(b => b.BuildId == id);
                var reference = selection.Game.Builds.Single(b => b.BuildId == id);
                ReleaseDocuments.Require(build.Executable == reference.Executable && build.Fingerprints.ToHashSet().SetEquals(reference.Fingerprints), "Patch build fingerprints differ from signed catalog");
            }
            // On success the open stream passes to the instance; on any exception the catch
            // disposes it before rethrowing.
            return new(stream, selection, imported);
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// Serializes both values with the manifest's JSON options and compares the resulting trees, so
    /// two nulls count as equal.
    /// </summary>
    static bool Equivalent<T>(T first, T second) => JsonElement.DeepEquals(JsonSerializer.SerializeToElement(first, PatchImportManifest.Json), JsonSerializer.SerializeToElement(second, PatchImportManifest.Json));

    public IReadOnlyList<IPackageProvider> Providers(string locale)
    {
        var game = selection.Game;
        var release = selection.Descriptor;
        // Keeps candidates whose executable belongs to at least one compatible build. Example:
        // builds A (compatible) and B (not), both on game.exe, give one provider for game.exe
        // whose editions list only A. Fingerprints are keyed by path case-insensitively, and a
        // missing product name or file version becomes an empty string. Conflict profiles,
        // replacements and inline patches keep only the build ids on this candidate's executable.
        // Profiles touching none are dropped, and so are inline patches left empty, but emptied
        // replacements are kept.
        return [.. game.Candidates.Where(c => game.Builds.Any(b => b.Executable == c.Executable && release.CompatibleBuildIds.Contains(b.BuildId))).Select(candidate => { var catalog = new Catalog(game.GameId, ModSettingsSchema.Localize(game.Title, locale), release.Version, [.. game.Builds.Where(b => b.Executable == candidate.Executable && release.CompatibleBuildIds.Contains(b.BuildId)).Select(b => new Edition(ModSettingsSchema.Localize(b.Edition, locale), b.ProductName ?? "", b.FileVersion ?? "", b.Fingerprints.ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase), b.BuildId))], [.. release.Files.Select(f => new PackageFile(f.Path, f.Sha256, f.Kind))], candidate.Executable, manifest.Conflicts, candidate.CompanionProcesses, selection.Settings, release.ReleaseId, release.ReleaseSequence, release.ProductId, game.LegacyGameIds, manifest.ConflictProfiles?.Where(p => p.BuildIds.Any(id => game.Builds.Any(b => b.BuildId == id && b.Executable == candidate.Executable))).Select(p => p with { BuildIds = [.. p.BuildIds.Where(id => game.Builds.Any(b => b.BuildId == id && b.Executable == candidate.Executable))] }).ToArray(), manifest.OriginalFileReplacements?.Select(r => r with { BuildIds = [.. r.BuildIds.Where(id => game.Builds.Any(b => b.BuildId == id && b.Executable == candidate.Executable))] }).ToArray(), manifest.LAA == true, manifest.InlinePatches?.Select(r => r with { BuildIds = [.. r.BuildIds.Where(id => game.Builds.Any(b => b.BuildId == id && b.Executable == candidate.Executable))] }).Where(r => r.BuildIds.Length > 0).ToArray(), manifest.AssetPack); return new ArchiveProvider(catalog, archive); })];
    }

    public void Dispose() { archive.Dispose(); stream.Dispose(); }
    sealed record ArchiveProvider(Catalog Catalog, ZipArchive Archive) : IPackageProvider
    {
        /// <summary>
        /// Accepts only paths under package/, strips that prefix and requires the rest to be a
        /// declared catalog file before reading the zip entry; package/bin/a.dll reads entry
        /// bin/a.dll.
        /// </summary>
        public Stream Open(string relativePath) { if (!relativePath.StartsWith("package/", StringComparison.Ordinal)) throw new InvalidDataException("Invalid package prefix"); var file = relativePath[8..]; if (!Catalog.Files.Any(f => f.Path == file)) throw new InvalidDataException("Undeclared package entry"); return Archive.GetEntry(file)?.Open() ?? throw new InvalidDataException("Missing package entry"); }
    }
}
