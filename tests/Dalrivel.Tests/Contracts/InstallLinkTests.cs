/*
 * Checks that each product kind serializes to one exact install link and parses back equal. Parse
 * must throw InvalidDataException for a foreign scheme or host, a path, a repeated or conflicting
 * parameter, a value holding '=', a missing releaseId, or an escaped slash in an id.
 */
using Dalrivel.Contracts;

namespace Dalrivel.Tests;

public class InstallLinkTests
{
    [Theory]
    [InlineData(InstallProductKind.Patch, "dalrivel://install?patchId=patch1&releaseId=r1")]
    [InlineData(InstallProductKind.AssetPack, "dalrivel://install?assetPackId=patch1&releaseId=r1")]
    public void LinkRoundTrips(InstallProductKind kind, string text)
    {
        var link = new ProductInstallLink("patch1", "r1", kind);
        Assert.Equal(text, link.ToUri().OriginalString);
        Assert.Equal(link, ProductInstallLink.Parse(text));
    }

    [Theory]
    [InlineData("https://install?patchId=p&releaseId=r")]
    [InlineData("dalrivel://update?patchId=p&releaseId=r")]
    [InlineData("dalrivel://install/x?patchId=p&releaseId=r")]
    [InlineData("dalrivel://install?patchId=p&patchId=q&releaseId=r")]
    [InlineData("dalrivel://install?patchId=p=q&releaseId=r")]
    [InlineData("dalrivel://install?patchId=p&assetPackId=p&releaseId=r")]
    [InlineData("dalrivel://install?patchId=p&version=r")]
    [InlineData("dalrivel://install?patchId=p%2Fx&releaseId=r")]
    public void ForeignOrMalformedLinkIsRefused(string text) =>
        Assert.Throws<InvalidDataException>(() => ProductInstallLink.Parse(text));
}
