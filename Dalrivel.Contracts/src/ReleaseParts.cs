namespace Dalrivel.Contracts;

/// <summary>
/// One build variant of a release, given by operating system and architecture.
/// </summary>
public sealed record ReleasePlatform(
    string Os,
    string Arch);

/// <summary>
/// One addressed artifact of a release, named by its role and pointing at
/// its target.
/// </summary>
public sealed record ReleaseArtifact(
    string Role,
    TargetReference Target);
