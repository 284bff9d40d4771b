using System.Security.Cryptography;
using System.Text.Json;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

/// <summary>
/// A runtime written into its version directory and recorded; DescriptorSha256 binds an update
/// handoff to exactly the descriptor that was installed.
/// </summary>
public sealed record PreparedRuntime(string ReleaseId, long ReleaseSequence, string DescriptorSha256);

/// <summary>
/// Which installed release runs. FailedReleases and PendingOperation are kept as they are by every
/// selection, so a release that failed is never offered again.
/// </summary>
public sealed record RuntimePointer(
    int SchemaVersion,
    string? Current,
    string? Previous,
    string[] FailedReleases,
    string? PendingOperation,
    long HighestSequence);

/// <summary>
/// The record of one installed release, written only after its files were verified.
/// </summary>
public sealed record InstalledRuntime(int SchemaVersion, ReleaseDescriptor Release, DateTimeOffset InstalledAt);

/// <summary>
/// App releases side by side under one root: each in versions/&lt;releaseId&gt;, its record in
/// releases/&lt;releaseId&gt;.json and the selection in runtime.json.
/// </summary>
public sealed class RuntimeSlots(string root)
{
    public string Root { get; } = FolderPaths.Normalize(root);

    private string PointerPath => SafePath.Under(Root, "runtime.json");
    private string RecordPath(string releaseId) => SafePath.Under(Root, "releases/" + RequireId(releaseId) + ".json");

    private static string RequireId(string releaseId)
    {
        // An identity has no dots or separators, so it can never name another slot's folder.
        ReleaseDocuments.Require(ReleaseDocuments.Id(releaseId), "Invalid runtime release");
        return releaseId;
    }

    /// <summary>
    /// Fails when the root is missing or reached through a link, so nothing is read or written
    /// through a redirected folder.
    /// </summary>
    public void RequireAvailable()
    {
        SafePath.NoLinks(Root);
        ReleaseDocuments.Require(Directory.Exists(Root), "Runtime root is unavailable");
    }

    public string VersionDirectory(string releaseId) => SafePath.Under(Root, "versions/" + RequireId(releaseId));

    /// <summary>
    /// An app release ReleaseDocuments accepts, listing the runtime and the launcher that
    /// registration and uninstall copy out of it.
    /// </summary>
    public static void ValidateRelease(ReleaseDescriptor descriptor)
    {
        ReleaseDocuments.Validate(descriptor);
        ReleaseDocuments.Require(descriptor.Kind == "app"
            && descriptor.Files.Count(f => f.Path is "DALRIVEL.exe" or "DALRIVEL.Launcher.exe" && f.Kind == "immutable") == 2,
            "App release lacks its runtime or launcher");
    }

    /// <summary>
    /// Null when no release was ever selected.
    /// </summary>
    public RuntimePointer? ReadPointer()
    {
        if (!File.Exists(PointerPath)) return null;
        var pointer = Read<RuntimePointer>(PointerPath, 65536);
        ReleaseDocuments.Require(pointer.SchemaVersion == 1
            && (pointer.Current is null || ReleaseDocuments.Id(pointer.Current)) && (pointer.Previous is null || ReleaseDocuments.Id(pointer.Previous))
            && pointer.FailedReleases is not null && pointer.FailedReleases.All(ReleaseDocuments.Id)
            && (pointer.PendingOperation is null || Guid.TryParseExact(pointer.PendingOperation, "N", out _))
            && ReleaseDocuments.Sequence(pointer.HighestSequence), "Invalid runtime pointer");
        return pointer;
    }

    public InstalledRuntime ReadInstalled(string releaseId)
    {
        var installed = Read<InstalledRuntime>(RecordPath(releaseId), 32L << 20);
        ReleaseDocuments.Require(installed.SchemaVersion == 1 && installed.Release is not null, "Invalid runtime record");
        ValidateRelease(installed.Release);
        ReleaseDocuments.Require(installed.Release.ReleaseId == releaseId, "Runtime record names another release");
        return installed;
    }

    /// <summary>
    /// Every declared file must be present with its length and SHA-256; undeclared files are not
    /// looked at.
    /// </summary>
    public Task VerifyInstalled(string releaseId, CancellationToken ct = default) =>
        Verify(VersionDirectory(releaseId), ReadInstalled(releaseId).Release, ct);

    /// <summary>
    /// Writes a verified package into its version directory and records it. A release already
    /// recorded is never rewritten (it may be running): it must be the same descriptor, intact.
    /// </summary>
    public async Task<PreparedRuntime> Prepare(IRuntimePackage package, CancellationToken ct = default)
    {
        var release = package.Release;
        ValidateRelease(release);
        var prepared = new PreparedRuntime(release.ReleaseId, release.ReleaseSequence, DescriptorSha256(release));
        Directory.CreateDirectory(SafePath.NoLinks(Root));
        if (File.Exists(RecordPath(release.ReleaseId)))
        {
            ReleaseDocuments.Require(DescriptorSha256(ReadInstalled(release.ReleaseId).Release) == prepared.DescriptorSha256,
                "Installed runtime differs from its release");
            await VerifyInstalled(release.ReleaseId, ct);
            return prepared;
        }
        // Files go to a staging folder that moves into place once verified, so a version
        // directory only ever appears complete. Leftovers of an unrecorded attempt are removed.
        var owned = release.Files.Select(f => f.Path).ToArray();
        var stage = SafePath.Under(Root, "versions/" + release.ReleaseId + ".partial");
        var directory = VersionDirectory(release.ReleaseId);
        SafePath.DeleteOwnedTree(stage, owned);
        SafePath.DeleteOwnedTree(directory, owned);
        foreach (var file in release.Files)
        {
            var path = SafePath.Under(stage, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var input = package.Open(file.Path);
            await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
            await input.CopyToAsync(output, ct);
            output.Flush(true);
        }
        await Verify(stage, release, ct);
        Directory.Move(stage, directory);
        JsonStore.Write(RecordPath(release.ReleaseId), new InstalledRuntime(1, release, DateTimeOffset.UtcNow));
        return prepared;
    }

    /// <summary>
    /// Makes a prepared release the current one (the launcher's step after UpdateHandoff.Claim).
    /// The one it replaces becomes Previous; HighestSequence never goes down.
    /// </summary>
    public async Task<RuntimePointer> Select(PreparedRuntime prepared, CancellationToken ct = default)
    {
        RequireAvailable();
        var release = ReadInstalled(prepared.ReleaseId).Release;
        ReleaseDocuments.Require(release.ReleaseSequence == prepared.ReleaseSequence
            && DescriptorSha256(release) == prepared.DescriptorSha256, "Installed runtime differs from the prepared release");
        await VerifyInstalled(prepared.ReleaseId, ct);
        var pointer = ReadPointer();
        // Selecting the current release again keeps the older Previous rather than naming itself.
        var next = new RuntimePointer(1, prepared.ReleaseId,
            pointer?.Current == prepared.ReleaseId ? pointer.Previous : pointer?.Current,
            pointer?.FailedReleases ?? [], pointer?.PendingOperation,
            Math.Max(pointer?.HighestSequence ?? 0, prepared.ReleaseSequence));
        JsonStore.Write(PointerPath, next);
        return next;
    }

    private static async Task Verify(string directory, ReleaseDescriptor release, CancellationToken ct)
    {
        foreach (var file in release.Files)
        {
            var path = SafePath.NoLinks(SafePath.Under(directory, file.Path));
            ReleaseDocuments.Require(File.Exists(path), "Installed runtime file is missing");
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
            ReleaseDocuments.Require(stream.Length == file.Length
                && Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct)) == file.Sha256, "Installed runtime file was changed");
        }
    }

    // The descriptor is hashed in its canonical release-document form, the same bytes whatever
    // record or archive it came from.
    private static string DescriptorSha256(ReleaseDescriptor release) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(release, PatchImportManifest.Json)));

    private static T Read<T>(string path, long limit)
    {
        SafePath.NoLinks(path);
        ReleaseDocuments.Require(new FileInfo(path).Length <= limit, "Runtime record exceeds its limit");
        return JsonStore.Read<T>(path);
    }
}
