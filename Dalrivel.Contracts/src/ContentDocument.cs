/*
 * Holds one revision of a localized content document, with its blocks kept as raw JSON elements
 * whose shape this type does not fix; the two optional texts are left out of serialized JSON when
 * null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts;

public sealed record ContentDocument(
    int SchemaVersion,
    string RevisionId,
    LocaleInfo Locale,
    JsonElement[] Blocks,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MetaDescription = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GameNotice = null);
