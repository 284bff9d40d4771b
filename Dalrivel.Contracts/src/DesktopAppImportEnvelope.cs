/*
 * Describes a desktop app import manifest, whose Validate accepts only schema 1, fixed kind,
 * product and entry names, a well-formed release id and a positive generation.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts;

public sealed record DesktopAppImportEnvelope(int SchemaVersion, string Kind, string ProductId, string ReleaseId, long Generation, string ArchiveEntry, string InstallerEntry, string RepositoryPrefix)
{
    public void Validate()
    {
        // All checks fold into one boolean, so any failing field gives the same message.
        ReleaseDocuments.Require(SchemaVersion == 1 && Kind == "dalrivel-desktop-app-import" && ProductId == "dalrivel-app" && ReleaseDocuments.Id(ReleaseId) && Generation > 0 && ReleaseDocuments.Sequence(Generation) && ArchiveEntry == "app.zip" && InstallerEntry == "setup.exe" && RepositoryPrefix == "repository/", "Invalid app import envelope");
    }
}
