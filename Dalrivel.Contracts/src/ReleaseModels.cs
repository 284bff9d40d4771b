/*
 * Declares immutable records: a target's path, URL, byte length and SHA-256 hash, and a localized
 * page's text with raw JSON blocks.
 */
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts
{
    public sealed record TargetReference(string TargetPath, Uri Url, long Length, string Sha256);
}

namespace Dalrivel.Contracts.Admin
{
    /// <summary>
    /// Deserializing rejects JSON properties with no matching member, and null optional strings are
    /// omitted when serializing.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record LocalizedPage(string Title, string Summary,
        System.Text.Json.JsonElement[] Blocks, [property: JsonIgnore(
            Condition = JsonIgnoreCondition.WhenWritingNull)] string? MetaDescription = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GameNotice = null);
}
