/*
 * Checks a desktop freshness response against the request that produced it, then decodes its
 * base64 payload and returns it only if its size and hash match.
 */
using System.Security.Cryptography;
namespace Dalrivel.Contracts;
public sealed record DesktopTimestampRequest(long Generation, string CatalogSha256);
public sealed record DesktopTimestampResult(long Generation, string CatalogSha256, long Version, DateTimeOffset ExpiresAt, DateTimeOffset OwnerRefreshAt, string Bytes, long Length, string Sha256, bool Changed)
{
    public byte[] Validate(DesktopTimestampRequest request)
    {
        // Version must sit in its generation's million-wide band: generation 3 allows 3000000
        // through 3999999. Expiry must be in the future and at most two days and five minutes
        // ahead.
        ReleaseDocuments.Require(Generation == request.Generation && CatalogSha256 == request.CatalogSha256 && Generation is > 0 and <= 9007199253L && Version >= Generation * 1000000L && Version < (Generation + 1) * 1000000L && Length is > 0 and <= 65536L && ReleaseDocuments.Hash(Sha256) && ExpiresAt > DateTimeOffset.UtcNow && ExpiresAt <= DateTimeOffset.UtcNow.AddDays(2).AddMinutes(5) && OwnerRefreshAt >= ExpiresAt, "Invalid desktop freshness response");
        var bytes = Convert.FromBase64String(Bytes);
        // The hash is compared as lowercase hex, so Sha256 must be lowercase.
        ReleaseDocuments.Require(bytes.Length == Length && Convert.ToHexStringLower(SHA256.HashData(bytes)) == Sha256, "Desktop freshness bytes differ");
        return bytes;
    }
}
