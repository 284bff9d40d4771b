/*
 * Immutable records hold a folder, release and build IDs, conflict profiles, a fingerprint, and
 * optional replacement and patch arrays that default to null.
 */
namespace Dalrivel.Core;

using Dalrivel.Contracts;

public sealed record ConflictPlan(
    string Folder,
    string ReleaseId,
    string BuildId,
    ConflictProfile[] Profiles,
    string Fingerprint,
    OriginalFileReplacement[]? OriginalFileReplacements=null,
    ObservedDllReplacement[]? ModDllReplacements=null,
    string? LargeAddressAwareExecutable=null,
    InlinePatch[]? InlinePatches=null);
/// <summary>
/// Pairs a path with its hash before replacement and the hash of the file that replaces it.
/// </summary>
public sealed record ObservedDllReplacement(string Path,string BeforeHash,string ReplacementHash);
