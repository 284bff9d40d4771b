/*
 * Positional records that carry catalog data: each game lists its executable candidates, builds
 * and patch ids, and each manifest entry describes one file.
 */
using System.Collections.Generic;

namespace Dalrivel.Contracts;

public sealed record ExecutableCandidate(
    string Executable,
    string[] CompanionProcesses);

/// <summary>
/// LegacyGameIds and AssetPackIds are null when omitted, not empty arrays, so readers must check
/// for null.
/// </summary>
public sealed record CatalogGameDefinition(
    string GameId,
    Dictionary<string, string> Title,
    string Status,
    ExecutableCandidate[] Candidates,
    GameBuildDefinition[] Builds,
    string[] PatchIds,
    string[]? LegacyGameIds = null,
    string[]? AssetPackIds = null);

public sealed record ManifestFile(
    string Path,
    long Length,
    string Sha256,
    string Kind);
