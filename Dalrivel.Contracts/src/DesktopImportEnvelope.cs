/*
 * Holds the envelope of a signed desktop patch import. Validate accepts only schema 1, the fixed
 * kind, valid ids, a positive generation that passes the sequence check, the "repository/" prefix,
 * and one of two archive and manifest pairings; any mismatch fails through
 * ReleaseDocuments.Require.
 */
namespace Dalrivel.Contracts;
public sealed record DesktopImportEnvelope(int SchemaVersion, string Kind, string GameId, string PatchId, string ReleaseId, long Generation, string ArchiveEntry, string RepositoryPrefix, string? ManifestEntry = null)
{
    public const string FilesArchiveEntry = "PatchFiles.zip";
    /// <summary>
    /// Either "PatchFiles.zip" or "manual.zip" counts as a files archive.
    /// </summary>
    public static bool IsFilesArchive(string entry) => entry == FilesArchiveEntry || entry == "manual.zip";
    public void Validate()
    {
        // A patch.zip import carries no manifest entry, while a files archive must name
        // dalrivel-release.json as its manifest.
        ReleaseDocuments.Require(SchemaVersion == 1 && Kind == "dalrivel-desktop-patch-import" && ReleaseDocuments.Id(GameId) && ReleaseDocuments.Id(PatchId) && ReleaseDocuments.Id(ReleaseId) && Generation > 0 && ReleaseDocuments.Sequence(Generation)
            && (ArchiveEntry == "patch.zip" && ManifestEntry is null || IsFilesArchive(ArchiveEntry) && ManifestEntry == "dalrivel-release.json") && RepositoryPrefix == "repository/", "Invalid signed-import envelope");
    }
}
