/*
 * Define the JSON shape of a game entry draft: identity text per language key and named sections
 * of raw JSON items per language key. Every record rejects unmapped JSON properties during
 * deserialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GameIdentityText(string Title, string Subtitle, string Summary);

/// <summary>
/// Both optional members are left out of written JSON when null, and they default to null when
/// absent from input.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GameSectionDraft(
    Dictionary<string, System.Text.Json.JsonElement[]> Languages,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? ImportedReleaseIds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<string, System.Text.Json.JsonElement[]>? UnresolvedLanguages = null);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GameEntryDraft(
    int SchemaVersion,
    Dictionary<string, GameIdentityText> Languages,
    Dictionary<string, GameSectionDraft> Sections);
