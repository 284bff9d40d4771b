/*
 * Tests how ReleaseDocuments reads, validates and matches a catalog snapshot, a catalog index and
 * release descriptors. Snapshot and Patch build valid documents whose targets all wrap the two
 * bytes {}. Each theory case changes one field and compares the thrown message, or null when
 * Validate succeeds, through Record.Exception.
 */
using Dalrivel.Contracts;
using static Dalrivel.Tests.Fx;

namespace Dalrivel.Tests;

public class ReleaseDocumentTests
{
    static readonly byte[] Doc = Utf8("{}");
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// One game, game1, which lists patch1, and one stable offer for patch1 release r1; the
    /// snapshot cases break this pairing.
    /// </summary>
    static CatalogSnapshot Snapshot() => new(1, 1, Now, [Game()], [new("patch1", "patch", "stable", "r1", 1, Target("r1.json", Doc))]);
    static ReleaseDescriptor Patch() => new(1, "r1", "patch1", "patch", "1.0", 1, 1, "stable", new("windows", "x64"), 1, [],
        [new("patch", Target("patch.zip", Doc))], [File("data/a.txt", Doc)], null, "game1", ["b1"], Target("settings.json", Doc), Target("diag.json", Doc));

    [Fact]
    public void ReadRefusesDuplicatePropertiesInAnyCase()
    {
        var index = ReleaseDocuments.Read<CatalogIndex>(Json(new CatalogIndex(1, 2, Now, Target("snapshot.json", Doc))));
        ReleaseDocuments.Validate(index);
        // Property names that differ only in case count as duplicates; empty input is refused as
        // well.
        Assert.Throws<InvalidDataException>(() => ReleaseDocuments.Read<CatalogIndex>(Utf8("{\"schemaVersion\":1,\"SchemaVersion\":2}")));
        Assert.Throws<InvalidDataException>(() => ReleaseDocuments.Read<CatalogIndex>([]));
        // Changing only the snapshot path to a .txt name, with the same bytes, makes Validate
        // throw.
        Assert.Throws<InvalidDataException>(() => ReleaseDocuments.Validate(index with { Snapshot = Target("snapshot.txt", Doc) }));
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("offerWithoutGame", "Offer has no supported game")]
    [InlineData("patchInTwoGames", "Patch belongs to multiple games")]
    [InlineData("wipWithBuilds", "WIP game cannot have installable builds")]
    public void SnapshotValidation(string fault, string? message)
    {
        var s = Snapshot();
        // game2 also comes from Game(), so it lists patch1 too, which is what the patchInTwoGames
        // case needs.
        var game2 = Game(Build("b2")) with { GameId = "game2" };
        s = fault switch
        {
            "offerWithoutGame" => s with { Offers = [s.Offers[0] with { ProductId = "patch9" }] },
            "patchInTwoGames" => s with { Games = [.. s.Games, game2] },
            "wipWithBuilds" => s with { Games = [s.Games[0] with { Status = "wip" }] },
            _ => s,
        };
        Assert.Equal(message, Record.Exception(() => ReleaseDocuments.Validate(s))?.Message);
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("app", null)]
    [InlineData("assetPack", null)]
    [InlineData("packWithoutArchiveCapability", "Archive data requires its exact signed capability")]
    [InlineData("packWithCode", "Asset pack requires a signed data-only manifest and capability")]
    [InlineData("packCapabilityOnPatch", "Asset pack metadata missing")]
    [InlineData("patchWithInstaller", "Missing patch bindings")]
    public void DescriptorValidation(string fault, string? message)
    {
        var d = Patch();
        // A valid asset pack has a data file, pack metadata, a patch manifest and both pack
        // capabilities; the pack cases add or remove one capability.
        var pack = d with { Files = [File("pack/art.moggapack", Doc)], AssetPack = new(En("Art")), PatchManifest = Target("manifest.json", Doc), RequiredCapabilities = ["optional-asset-packs-v1", "moggapack-data-v1"] };
        d = fault switch
        {
            "app" => new(1, "r1", "dalrivel-app", "app", "1.0", 1, 1, "stable", new("windows", "x64"), 1, [], [new("installer", Target("setup.exe", Doc)), new("update", Target("app.zip", Doc))], [File("app.exe", Doc)], 1),
            "assetPack" => pack,
            "packWithoutArchiveCapability" => pack with { RequiredCapabilities = ["optional-asset-packs-v1"] },
            "packWithCode" => pack with { RequiredCapabilities = [.. pack.RequiredCapabilities, "inline-byte-patches-v1"] },
            "packCapabilityOnPatch" => d with { RequiredCapabilities = ["optional-asset-packs-v1"] },
            "patchWithInstaller" => d with { Artifacts = [.. d.Artifacts, new("installer", Target("setup.exe", Doc))] },
            _ => d,
        };
        Assert.Equal(message, Record.Exception(() => ReleaseDocuments.Validate(d))?.Message);
    }

    [Fact]
    public void MatchBindsPathLengthAndHash()
    {
        var target = Target("r1.json", Doc);
        ReleaseDocuments.Match(target, "r1.json", Doc);
        Assert.Throws<InvalidDataException>(() => ReleaseDocuments.Match(target, "r2.json", Doc));
        // [] has the same 2-byte length as {}, so only the hash check refuses it; r2.json is
        // refused on the path alone.
        Assert.Throws<InvalidDataException>(() => ReleaseDocuments.Match(target, "r1.json", Utf8("[]")));
    }
}
