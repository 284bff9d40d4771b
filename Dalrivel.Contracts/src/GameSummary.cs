/*
 * Describes a game by its identifiers, texts, status, labels and locale; the optional Thumbnail
 * stays raw JSON and is left out of serialized output when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts;

public sealed record GameSummary(
    string GameId,
    string Slug,
    string Title,
    string Summary,
    string Status,
    string[] Labels,
    LocaleInfo Locale,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Thumbnail = null);
