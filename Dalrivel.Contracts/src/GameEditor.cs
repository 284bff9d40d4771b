/*
 * Records for game editor data: a page draft saved together with a game entry draft and its
 * revision, a section migration request with its preview, and release notes keyed by language. The
 * three records marked Disallow reject unknown JSON members.
 */
using System.Text.Json.Serialization;
using Dalrivel.Contracts.Admin;
namespace Dalrivel.Contracts;
public sealed record GameEntryDraftView(string GameId, string Revision, GameEntryDraft Document, DateTimeOffset UpdatedAt);
/// <summary>
/// With Disallow, System.Text.Json throws a JsonException when the JSON has a property this record
/// does not declare, instead of ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GameEditorSave(PageDraft Page, GameEntryDraft Entry, string EntryRevision);
public sealed record GameEditorView(DraftView Page, GameEntryDraftView Entry);
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GameSectionMigrationRequest(string SourceRevision, Dictionary<string, string[]> BlocksBySection);
/// <summary>
/// PageBlocks holds raw JsonElement arrays, so block contents stay untyped JSON.
/// </summary>
public sealed record GameSectionMigrationPreview(string GameId, string SourceRevision, GameEntryDraft Entry, Dictionary<string, System.Text.Json.JsonElement[]> PageBlocks, string[] Warnings);
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ReleaseNotesEdit(Dictionary<string, string> Languages);
public sealed record ReleaseNotesView(string ReleaseId, string GameId, string Revision, Dictionary<string, string> Languages);
