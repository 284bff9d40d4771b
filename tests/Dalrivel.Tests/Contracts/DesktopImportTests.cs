/*
 * Checks DesktopImportArchive and DesktopAppImportArchive against bundles built in memory with
 * Fx.Zip and saved to files. Inspection extracts a payload, or an update and installer, to
 * caller-chosen paths. The tests check refusals for mismatched labels or a foreign inventory. They
 * also check cleanup: a failed import removes only the files it created and never overwrites an
 * existing one.
 */
using Dalrivel.Contracts;
using static Dalrivel.Tests.Fx;

namespace Dalrivel.Tests;

public class DesktopImportTests
{
    /// <summary>
    /// Repository metadata entry, used only by the patch.zip layout and the inventory test.
    /// </summary>
    static readonly (string, byte[]) Metadata = ("repository/metadata/1.root.json", Utf8("{}"));

    /// <summary>
    /// Two layouts: a patch.zip nests the release manifest inside the payload and ships repository
    /// metadata, while any other name carries the manifest beside the payload, which the envelope
    /// names. patchId relabels only the envelope.
    /// </summary>
    static string Bundle(string archive, string patchId = "patch1")
    {
        DesktopImportEnvelope envelope = new(1, "dalrivel-desktop-patch-import", "game1", patchId, "r1", 1, archive, "repository/",
            archive == "patch.zip" ? null : "dalrivel-release.json");
        return Save(Zip(archive == "patch.zip"
            ? [("dalrivel-import.json", Json(envelope)), (archive, Zip([("dalrivel-release.json", Json(Manifest())), .. Payload])), Metadata]
            : [("dalrivel-import.json", Json(envelope)), (archive, Zip(Payload)), ("dalrivel-release.json", Json(Manifest()))]));
    }

    [Theory]
    [InlineData("patch.zip")]
    [InlineData("PatchFiles.zip")]
    public async Task PatchImportExtractsAndInspectsItsPayload(string archive)
    {
        var bundle = Bundle(archive);
        Assert.True(DesktopImportArchive.IsImport(bundle));
        var payload = NewPath();
        var inspection = await DesktopImportArchive.Inspect(bundle, payload);
        Assert.Equal(("patch1", Sha(System.IO.File.ReadAllBytes(payload))), (inspection.Payload.Manifest.PatchId, inspection.Payload.Sha256));
        // A bare payload zip without an envelope is not an import.
        Assert.False(DesktopImportArchive.IsImport(Save(Zip(Payload))));
    }

    [Fact]
    public async Task FailedImportRemovesOnlyThePayloadItCreated()
    {
        var payload = NewPath();
        // Only the envelope says patch2, so it disagrees with the nested manifest.
        var relabelled = await Assert.ThrowsAsync<InvalidDataException>(() => DesktopImportArchive.Inspect(Bundle("patch.zip", "patch2"), payload));
        Assert.Equal("Import envelope differs from nested manifest", relabelled.Message);
        Assert.False(System.IO.File.Exists(payload));
        // A file already present at the payload path makes the next inspection fail with
        // IOException and leaves the file untouched.
        System.IO.File.WriteAllText(payload, "mine");
        await Assert.ThrowsAsync<IOException>(() => DesktopImportArchive.Inspect(Bundle("patch.zip"), payload));
        Assert.Equal("mine", System.IO.File.ReadAllText(payload));
    }

    [Theory]
    [InlineData("unexpected", "Unexpected import entry")]
    [InlineData("twoPayloads", "Import must contain exactly one patch payload")]
    public async Task ImportContainerRefusesForeignInventory(string fault, string message)
    {
        var entries = new List<(string, byte[])> { ("dalrivel-import.json", Utf8("{}")), ("patch.zip", Utf8("x")), Metadata };
        // One stray entry, or a second zip that would be another payload.
        entries.Add(fault == "unexpected" ? ("run.bat", Utf8("x")) : ("manual.zip", Utf8("x")));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => DesktopImportArchive.Inspect(Save(Zip(entries)), NewPath()));
        Assert.Equal(message, error.Message);
    }

    static string AppBundle(string product = "dalrivel-app") => Save(Zip([
        ("dalrivel-import.json", Json(new DesktopAppImportEnvelope(1, "dalrivel-desktop-app-import", product, "r1", 1, "app.zip", "setup.exe", "repository/"))),
        ("app.zip", Utf8("update")), ("setup.exe", Utf8("installer"))]));

    [Fact]
    public async Task AppImportExtractsUpdateAndInstaller()
    {
        var (update, installer) = (NewPath(), NewPath());
        var inspection = await DesktopAppImportArchive.Inspect(AppBundle(), update, installer);
        // 6 and 9 are the byte lengths of "update" and "installer".
        Assert.Equal((Sha(Utf8("update")), 6L, Sha(Utf8("installer")), 9L), (inspection.UpdateSha256, inspection.UpdateLength, inspection.InstallerSha256, inspection.InstallerLength));
        Assert.Equal("installer", System.IO.File.ReadAllText(installer));
    }

    [Fact]
    public async Task FailedAppImportRemovesTheExtractedUpdate()
    {
        var (update, installer) = (NewPath(), NewPath());
        // A product other than dalrivel-app is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopAppImportArchive.Inspect(AppBundle("other-app"), update, installer));
        // An existing installer file makes extraction fail, and the update extracted before it is
        // removed.
        System.IO.File.WriteAllText(installer, "mine");
        await Assert.ThrowsAsync<IOException>(() => DesktopAppImportArchive.Inspect(AppBundle(), update, installer));
        Assert.False(System.IO.File.Exists(update));
        Assert.Equal("mine", System.IO.File.ReadAllText(installer));
    }
}
