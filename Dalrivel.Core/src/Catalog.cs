/*
 * Describes a modding catalog as an immutable record of editions, files and optional release,
 * conflict and patch data, and derives two checks from it. Candidate resolves the executable path,
 * and Matches decides whether an install receipt belongs to this catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

/// <summary>
/// Declarative description of a modding catalog.
/// </summary>
public record Catalog(
    string Id,
    string Title,
    string PackageVersion,
    List<Edition> Editions,
    List<PackageFile> Files,
    string? Executable = null,
    string[]? Conflicts = null,
    string[]? CompanionProcesses = null,
    ModSettingsSchema? Settings = null,
    string? ReleaseId = null,
    long? ReleaseSequence = null,
    string? PatchId = null,
    string[]? LegacyGameIds = null,
    ConflictProfile[]? ConflictProfiles = null,
    OriginalFileReplacement[]? OriginalFileReplacements = null,
    bool LAA = false,
    InlinePatch[]? InlinePatches = null,
    AssetPackInfo? AssetPack = null) {
    /// <summary>
    /// An explicit Executable wins; otherwise the hash keys of each edition are scanned in order,
    /// and the first ending in ".exe" in any letter case is taken, so keys "data.pak", "Game.EXE"
    /// yield "Game.EXE".
    /// </summary>
    public string Candidate => Executable
        ?? Editions.SelectMany(e => e.Hashes.Keys).FirstOrDefault(p => p.EndsWith(".exe",
               StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException("Catalog has no executable candidate");

    public bool Matches(Receipt receipt) {
        if (receipt is null || receipt.GameId != Id) return false;
        // With a release id set, the package version is ignored and all three release fields must
        // be equal.
        if (ReleaseId is not null)
            return receipt.ReleaseId == ReleaseId
                && receipt.ReleaseSequence == ReleaseSequence
                && receipt.PatchId == PatchId;
        // Without a release id, only receipts that also lack one can match, and only by package
        // version.
        return receipt.ReleaseId is null && receipt.PackageVersion == PackageVersion;
    }
}
