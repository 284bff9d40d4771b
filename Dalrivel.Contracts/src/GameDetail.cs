/*
 * Records bundling a game summary, its content document and an array of patch summaries.
 */
namespace Dalrivel.Contracts;

public sealed record GameDetail(
    GameSummary Game,
    ContentDocument Content,
    PatchSummary[] Patches);

public sealed record PatchSummary(
    string PatchId,
    string GameId,
    string Slug,
    string Title,
    string Summary);
