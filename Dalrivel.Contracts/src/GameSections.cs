/*
 * Define read-side game records: an entry overview maps keys to sections, and a single-section
 * response pairs one section with its game ID and generation.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dalrivel.Contracts;

public sealed record GameSection(string Kind, string RevisionId, LocaleInfo Locale, JsonElement[] Items);

public sealed record GameEntryOverview(
    long Generation,
    string EntryRevision,
    GameSummary Game,
    string Subtitle,
    ContentDocument Prose,
    Dictionary<string, GameSection> Sections);

public sealed record GameSectionResponse(long Generation, string GameId, GameSection Section);
