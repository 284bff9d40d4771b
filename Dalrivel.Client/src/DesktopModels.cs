/*
 * Immutable records for a game's released changes, tied to a release and version, and its planned
 * ones.
 */
using Dalrivel.Contracts;
namespace Dalrivel.Client;
public sealed record GameChange(string Id,string Title,string Markdown,string ReleaseId,string Version,string Date);
public sealed record PlannedGameChange(string Id,string Icon,string Title,string Description,string Status);
