/*
 * Describes one release as a positional record: identity, version, channel, platform, protocol
 * minimums, artifacts and files, plus optional fields that default to null when omitted.
 */
namespace Dalrivel.Contracts;

/// <summary>
/// Record equality compares the array members by reference, so two descriptors holding separate
/// arrays with equal contents are not equal.
/// </summary>
public sealed record ReleaseDescriptor(
    int SchemaVersion,
    string ReleaseId,
    string ProductId,
    string Kind,
    string Version,
    int Revision,
    long ReleaseSequence,
    string Channel,
    ReleasePlatform Platform,
    int MinimumClientProtocol,
    string[] RequiredCapabilities,
    ReleaseArtifact[] Artifacts,
    ManifestFile[] Files,
    int? MinimumLauncherProtocol = null,
    string? GameId = null,
    string[]? CompatibleBuildIds = null,
    TargetReference? SettingsSchema = null,
    TargetReference? DiagnosticsProfile = null,
    TargetReference? PatchManifest = null,
    AssetPackInfo? AssetPack = null);
