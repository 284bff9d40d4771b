/*
 * Builds the valid Contracts objects that the tests copy with `with` and break one field at a
 * time, plus the bytes and files fed to the readers. Game, Build and Manifest chain together: the
 * default manifest names game game1, patch patch1, release r1 and build b1, whose fingerprints
 * list game.exe and orig.dll. Its files are the two Payload entries with their real lengths and
 * hashes. Zip and Save turn entry lists into archive files under one temp folder shared by the
 * whole test run.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Dalrivel.Contracts;

namespace Dalrivel.Tests;

/// <summary>Valid Contracts documents that tests vary, and hand-made zip archives.</summary>
static class Fx
{
    /// <summary>
    /// Created once, when the class is first used; every path from NewPath lands here, and nothing
    /// in this class deletes it.
    /// </summary>
    public static readonly string Dir = Directory.CreateTempSubdirectory("dalrivel-tests-").FullName;
    public static Dictionary<string, string> En(string text) => new() { ["en"] = text };
    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// 64 copies of one character, the length of a lowercase SHA-256 hex digest, so different
    /// characters give distinct well-formed hashes.
    /// </summary>
    public static string H(char c) => new(c, 64);
    public static byte[] Json<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, PatchImportManifest.Json);
    public static byte[] Utf8(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// game.exe is fingerprinted with H('a') and every extra path with H('b'); the
    /// replacementSameHash case relies on that H('b') value.
    /// </summary>
    public static GameBuildDefinition Build(string id, params string[] fingerprints) => new(id, "game.exe", En(id),
        [new("game.exe", H('a')), .. fingerprints.Select(p => new BuildFingerprint(p, H('b')))], new("tested", En("ok")));
    public static CatalogGameDefinition Game(params GameBuildDefinition[] builds) => new("game1", En("Game"), "supported",
        [new("game.exe", [])], builds.Length > 0 ? builds : [Build("b1", "orig.dll")], ["patch1"]);

    /// <summary>The two payload files of the hand-made patch.</summary>
    public static readonly (string Name, byte[] Data)[] Payload = [("data/a.txt", Utf8("alpha")), ("data/b.txt", Utf8("beta"))];
    public static ManifestFile File(string path, byte[] data, string kind = "immutable") => new(path, data.Length, Sha(data), kind);
    public static PatchImportManifest Manifest() => new(1, Game(), "patch1", "r1", "1.0", 1, 1, ["b1"],
        [.. Payload.Select(p => File(p.Name, p.Data))], "abc123");

    public static byte[] Zip(IEnumerable<(string Name, byte[] Data)> entries, Action<ZipArchiveEntry>? each = null)
    {
        using var memory = new MemoryStream();
        // leaveOpen is true so the stream survives disposing the archive, which is when the
        // archive is finished; ToArray must run after this block closes.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
            {
                var entry = zip.CreateEntry(name);
                // Runs before Open, so a test can set entry attributes such as the link case's
                // ExternalAttributes.
                each?.Invoke(entry);
                using var output = entry.Open();
                output.Write(data);
            }
        return memory.ToArray();
    }

    public static string NewPath() => Path.Combine(Dir, Guid.NewGuid().ToString("n"));
    public static string Save(byte[] bytes) { var path = NewPath(); System.IO.File.WriteAllBytes(path, bytes); return path; }
    public static TargetReference Target(string path, byte[] data) => new(path, new Uri("https://cdn.invalid/" + path), data.Length, Sha(data));
}
