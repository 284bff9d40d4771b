/*
 * Tests RuntimeSlots against real releases built on disk. RuntimeReleases zips three small files
 * into a fresh temp folder and describes them in a ReleaseDescriptor whose manifest lengths and
 * SHA-256 hashes match the zipped bytes. Install opens that archive as a verified package and
 * passes it to RuntimeSlots.Prepare. Each test uses its own temp slots root and checks
 * side-by-side selection, verification after a file is changed, repeated preparation, and release
 * validation.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Dalrivel.Contracts;
using Dalrivel.Client;
using Dalrivel.Core;

namespace Dalrivel.Tests;

/// <summary>App releases as the service publishes them: a descriptor and its update archive.</summary>
public static class RuntimeReleases
{
    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dalrivel-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Lowercase hex SHA-256, the same format used for manifest file hashes and target hashes.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static (ReleaseDescriptor Descriptor, string Archive) Build(string folder, string id, long sequence, string? launcher = null)
    {
        // The runtime bytes end with the sequence as a single byte, so releases with different
        // sequences differ in content; sequence 2 appends byte 2.
        Dictionary<string, byte[]> files = new()
        {
            ["DALRIVEL.exe"] = "runtime "u8.ToArray().Append((byte)sequence).ToArray(),
            ["DALRIVEL.Launcher.exe"] = launcher is null ? "launcher"u8.ToArray() : File.ReadAllBytes(launcher),
            ["lang/en.json"] = "{}"u8.ToArray(),
        };
        var archive = Path.Combine(folder, id + ".zip");
        // The using block must close before the archive is read back, because disposing the zip
        // writes out its entries.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (var (path, bytes) in files) { using var entry = zip.CreateEntry(path).Open(); entry.Write(bytes); }
        TargetReference Target(string path, byte[] bytes) => new(path, new Uri("https://127.0.0.1/" + path), bytes.Length, Hash(bytes));
        // Version is "1.0." plus the sequence, so sequence 2 gives "1.0.2", as asserted below. The
        // update target's length and hash come from the finished zip file.
        return (new ReleaseDescriptor(1, id, "dalrivel-app", "app", "1.0." + sequence, 1, sequence, "stable", new("windows", "x64"), 1, [],
            [new("installer", Target("setup.exe", [1])), new("update", Target(id + ".zip", File.ReadAllBytes(archive)))],
            [.. files.Select(f => new ManifestFile(f.Key, f.Value.Length, Hash(f.Value), "immutable"))], MinimumLauncherProtocol: 1), archive);
    }

    /// <summary>Builds a release and writes it into the slots, as AppDelivery.Prepare will.</summary>
    public static async Task<PreparedRuntime> Install(RuntimeSlots slots, string id, long sequence, string? launcher = null)
    {
        var (descriptor, archive) = Build(Temp(), id, sequence, launcher);
        // The package is disposed after Prepare completes, so Prepare has to finish reading it
        // first.
        using var package = await VerifiedRuntimeArchive.Open(archive, new SelectedAppRelease(descriptor));
        return await slots.Prepare(package);
    }
}

public class RuntimeSlotsTests
{
    [Fact]
    public async Task PreparesVerifiesAndSelectsReleasesSideBySide()
    {
        var slots = new RuntimeSlots(RuntimeReleases.Temp());
        Assert.Null(slots.ReadPointer());
        var first = await RuntimeReleases.Install(slots, "app-1", 1);
        await slots.VerifyInstalled("app-1");
        var pointer = await slots.Select(first);
        // On a first selection there is no previous release, and the highest sequence equals the
        // selected release's own sequence.
        Assert.Equal(("app-1", (string?)null, 1L), (pointer.Current, pointer.Previous, pointer.HighestSequence));
        var second = await RuntimeReleases.Install(slots, "app-2", 2);
        await slots.Select(second);
        Assert.Equal(new[] { "app-2", "app-1" }, new[] { slots.ReadPointer()!.Current, slots.ReadPointer()!.Previous });
        Assert.Equal("1.0.2", slots.ReadInstalled("app-2").Release.Version);
        Assert.True(File.Exists(Path.Combine(slots.VersionDirectory("app-1"), "lang", "en.json")));
        // Going back keeps the highest sequence ever selected.
        var back = await slots.Select(first);
        Assert.Equal(("app-1", "app-2", 2L), (back.Current, back.Previous, back.HighestSequence));
    }

    [Fact]
    public async Task ChangedFileFailsVerificationSelectionAndReinstall()
    {
        var slots = new RuntimeSlots(RuntimeReleases.Temp());
        var prepared = await RuntimeReleases.Install(slots, "app-1", 1);
        // Appending one space changes the file's hash, so it no longer matches the recorded
        // manifest.
        File.AppendAllText(Path.Combine(slots.VersionDirectory("app-1"), "lang", "en.json"), " ");
        await Assert.ThrowsAsync<InvalidDataException>(() => slots.VerifyInstalled("app-1"));
        await Assert.ThrowsAsync<InvalidDataException>(() => slots.Select(prepared));
        // A recorded release is never rewritten, so the same package cannot paper over the change.
        await Assert.ThrowsAsync<InvalidDataException>(() => RuntimeReleases.Install(slots, "app-1", 1));
        // None of the failed calls wrote a pointer.
        Assert.Null(slots.ReadPointer());
    }

    [Fact]
    public async Task PreparingAgainKeepsAnIntactReleaseButSelectionNeedsItsDescriptor()
    {
        var slots = new RuntimeSlots(RuntimeReleases.Temp());
        var prepared = await RuntimeReleases.Install(slots, "app-1", 1);
        // Preparing an intact release again returns an equal PreparedRuntime.
        Assert.Equal(prepared, await RuntimeReleases.Install(slots, "app-1", 1));
        // A different descriptor hash or sequence no longer matches what was recorded for app-1,
        // so Select rejects it.
        await Assert.ThrowsAsync<InvalidDataException>(() => slots.Select(prepared with { DescriptorSha256 = new string('0', 64) }));
        await Assert.ThrowsAsync<InvalidDataException>(() => slots.Select(prepared with { ReleaseSequence = 5 }));
    }

    [Fact]
    public void AppReleaseMustListRuntimeAndLauncher()
    {
        var (descriptor, _) = RuntimeReleases.Build(RuntimeReleases.Temp(), "app-1", 1);
        RuntimeSlots.ValidateRelease(descriptor);
        // A manifest with the launcher entry removed fails validation.
        Assert.Throws<InvalidDataException>(() => RuntimeSlots.ValidateRelease(descriptor with { Files = [.. descriptor.Files.Where(f => f.Path != "DALRIVEL.Launcher.exe")] }));
    }
}
