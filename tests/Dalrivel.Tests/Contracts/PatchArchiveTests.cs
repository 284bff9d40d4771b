/*
 * Exercises PatchArchive.Inspect and the manifest rules on inputs built from the Fx defaults.
 * Archive tests zip the root manifest with the two payload files, apply one fault, save the bytes
 * to disk and expect an InvalidDataException whose message contains a given phrase. Manifest tests
 * copy the valid default with `with`, break one rule and call Validate. The last test combines a
 * replacement, an inline patch and a conflict profile that pass together.
 */
using Dalrivel.Contracts;
using static Dalrivel.Tests.Fx;

namespace Dalrivel.Tests;

public class PatchArchiveTests
{
    /// <summary>
    /// The manifest sits at the archive root under this name; Inspect reads it from there when no
    /// external manifest is passed.
    /// </summary>
    static (string, byte[]) Root(PatchImportManifest m) => ("dalrivel-release.json", Json(m));

    [Fact]
    public async Task HandMadeArchiveWithRootManifestInspects()
    {
        var bytes = Zip([Root(Manifest()), .. Payload]);
        var inspection = await PatchArchive.Inspect(Save(bytes));
        Assert.Equal(("patch1", "r1", 2), (inspection.Manifest.PatchId, inspection.Manifest.ReleaseId, inspection.Manifest.Files.Length));
        // Sha256 and Length describe the whole archive file, not the payload, so they equal the
        // hash and size of the zip bytes.
        Assert.Equal((Sha(bytes), (long)bytes.Length), (inspection.Sha256, inspection.Length));
    }

    [Fact]
    public async Task ExternalManifestInspectsPayloadOnly()
    {
        // The data/ directory entry holds payload files and is accepted, while the empty/ entry in
        // the fault test below is refused.
        var inspection = await PatchArchive.Inspect(Save(Zip([("data/", []), .. Payload])), default, Manifest());
        Assert.Equal("patch1", inspection.Manifest.PatchId);
        // An external manifest leaves no room for one inside the archive.
        await Assert.ThrowsAsync<InvalidDataException>(() => PatchArchive.Inspect(Save(Zip([Root(Manifest()), .. Payload])), default, Manifest()));
    }

    [Theory]
    [InlineData("hash", "Payload hash mismatch: data/b.txt")]
    [InlineData("extra", "inventory differs")]
    [InlineData("length", "length mismatch: data/b.txt")]
    [InlineData("emptyDir", "inventory differs")]
    [InlineData("case", "Duplicate archive path")]
    [InlineData("link", "links and special files")]
    [InlineData("noManifest", "root manifest")]
    [InlineData("escape", "Unsafe manifest path")]
    public async Task ArchiveThatDiffersFromItsManifestIsRefused(string fault, string message)
    {
        // Index 0 is the root manifest, 1 is data/a.txt and 2 is data/b.txt, so the cases that
        // assign entries[2] change b.txt.
        List<(string Name, byte[] Data)> entries = [Root(Manifest()), .. Payload];
        switch (fault)
        {
            // BETA keeps the 4-byte length of beta, so only the hash check can catch it; beta! at
            // 5 bytes trips the length check instead.
            case "hash": entries[2] = ("data/b.txt", Utf8("BETA")); break;
            case "extra": entries.Add(("data/c.txt", Utf8("gamma"))); break;
            case "length": entries[2] = ("data/b.txt", Utf8("beta!")); break;
            case "emptyDir": entries.Add(("empty/", [])); break;
            // Differs from data/a.txt only by case, so reporting it as a duplicate requires a
            // case-insensitive path comparison.
            case "case": entries.Add(("DATA/a.txt", Utf8("alpha"))); break;
            case "noManifest": entries.RemoveAt(0); break;
            case "escape": entries.Add(("../x.txt", Utf8("x"))); break;
        }
        // The attribute value is set only on data/a.txt and only in the link case; every other
        // entry keeps its default attributes.
        var path = Save(Zip(entries, e => { if (fault == "link" && e.FullName == "data/a.txt") e.ExternalAttributes = unchecked((int)0xA1FF0000); }));
        Assert.Contains(message, (await Assert.ThrowsAsync<InvalidDataException>(() => PatchArchive.Inspect(path))).Message);
    }

    [Fact]
    public void ManifestReadRefusesDuplicatePropertiesInAnyCase()
    {
        var text = System.Text.Encoding.UTF8.GetString(Json(Manifest()));
        // The replacement matches only if the serializer writes a space after the colon; the added
        // key differs from patchId only in case and must be refused.
        var twice = Utf8(text.Replace("\"patchId\": \"patch1\"", "\"patchId\": \"patch1\", \"PatchId\": \"patch2\""));
        Assert.Equal("Duplicate manifest property", Assert.Throws<InvalidDataException>(() => PatchImportManifest.Read(twice)).Message);
    }

    static readonly byte[] Dll = Utf8("patched dll");

    [Theory]
    [InlineData("assetPackIdsOnPatch", "omit optional membership")]
    [InlineData("undeclaredOverwrite", "undeclared game identity")]
    [InlineData("replacementSameHash", "distinct original")]
    [InlineData("replacementPartial", "replacement must cover every")]
    [InlineData("inlineInPayload", "outside payload")]
    [InlineData("inlineNoContext", "16 context bytes")]
    [InlineData("inlineSomeBuilds", "all compatible builds or none")]
    [InlineData("relocateOntoPayload", "Unsafe relocation destination")]
    [InlineData("disableFingerprint", "overlapping conflict action")]
    [InlineData("relocationChain", "Relocation chains are unsupported")]
    [InlineData("fileDirCollision", "Conflict file/directory collision")]
    [InlineData("actionOnTemplate", "mutable configuration")]
    public void ManifestRulesRefuseUnsafeReleases(string fault, string message)
    {
        var m = Manifest();
        var two = Game(Build("b1", "orig.dll"), Build("b2"));
        // 32 zero characters, then ab, then 32 more; offset 16 with original ab and replacement cd
        // is the valid shape, and the cases change one field of it.
        InlinePatch inline = new("orig.dll", ["b1"], new string('0', 32) + "ab" + new string('0', 32), 16, "ab", "cd", En("why"), En("tested"));
        OriginalFileReplacement replacement = new("orig.dll", ["b1"], En("why"), En("tested"));
        ConflictProfile Profile(params ConflictAction[] actions) => new("p1", ["b1"], En("t"), En("why"), En("tested"), actions);
        ConflictAction A(string path, string action, string? destination = null) => new(path, H('c'), action, destination);
        // undeclaredOverwrite ships orig.dll, a fingerprinted file of b1, without a replacement;
        // replacementSameHash gives it the H('b') fingerprint hash; replacementPartial declares b1
        // only while b1 and b2 are both compatible; inlineInPayload patches a file that is also
        // shipped; disableFingerprint and fileDirCollision aim actions at orig.dll and at data,
        // the folder of the payload files; the default arm acts on a configuration-template file.
        var invalid = fault switch
        {
            "assetPackIdsOnPatch" => m with { Game = m.Game with { AssetPackIds = ["pack1"] } },
            "undeclaredOverwrite" => m with { Files = [.. m.Files, File("orig.dll", Dll)] },
            "replacementSameHash" => m with { Files = [.. m.Files, new("orig.dll", 3, H('b'), "immutable")], OriginalFileReplacements = [replacement] },
            "replacementPartial" => m with { Game = two, CompatibleBuildIds = ["b1", "b2"], Files = [.. m.Files, File("orig.dll", Dll)], OriginalFileReplacements = [replacement] },
            "inlineInPayload" => m with { Files = [.. m.Files, File("orig.dll", Dll)], OriginalFileReplacements = [replacement], InlinePatches = [inline] },
            "inlineNoContext" => m with { InlinePatches = [inline with { Offset = 15 }] },
            "inlineSomeBuilds" => m with { Game = two, CompatibleBuildIds = ["b1", "b2"], InlinePatches = [inline with { BuildIds = ["b1", "b2"] }] },
            "relocateOntoPayload" => m with { ConflictProfiles = [Profile(A("mods/x.dll", "relocate", "data/a.txt"))] },
            "disableFingerprint" => m with { ConflictProfiles = [Profile(A("orig.dll", "disable"))] },
            "relocationChain" => m with { ConflictProfiles = [Profile(A("mods/x.dll", "relocate", "off/x.dll"), A("off/x.dll", "disable"))] },
            "fileDirCollision" => m with { ConflictProfiles = [Profile(A("data", "disable"))] },
            _ => m with { Files = [.. m.Files, File("cfg/game.ini", Dll, "configuration-template")], ConflictProfiles = [Profile(A("cfg/game.ini", "disable"))] },
        };
        Assert.Contains(message, Assert.Throws<InvalidDataException>(invalid.Validate).Message);
    }

    [Fact]
    public void ManifestAcceptsDeclaredReplacementInlinePatchAndConflictProfile()
    {
        var m = Manifest();
        // Unlike the failing cases, the shipped orig.dll hash differs from its H('b') fingerprint,
        // the inline patch targets other.dll, which is fingerprinted but not shipped, and the
        // relocation goes to a path nothing else uses.
        var valid = m with
        {
            Game = Game(Build("b1", "orig.dll", "other.dll")),
            LAA = true,
            Files = [.. m.Files, File("orig.dll", Dll)],
            OriginalFileReplacements = [new("orig.dll", ["b1"], En("why"), En("tested"))],
            InlinePatches = [new("other.dll", ["b1"], new string('1', 32) + "ab" + new string('1', 32), 16, "ab", "cd", En("why"), En("tested"))],
            ConflictProfiles = [new("p1", ["b1"], En("t"), En("why"), En("tested"), [new("mods/x.dll", H('c'), "relocate", "mods-off/x.dll")])],
        };
        valid.Validate();
    }
}
