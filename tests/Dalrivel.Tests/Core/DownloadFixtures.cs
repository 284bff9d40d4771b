using System.Security.Cryptography;
using System.Text;
using Dalrivel.Core;

namespace Dalrivel.Tests;

/// <summary>
/// A temp data folder and two download folders, A and B, filled the way the program fills them:
/// packages through PackageLibrary, cache files and a stage folder by hand.
/// </summary>
public sealed class DownloadFixture : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("dalrivel-dl-").FullName;
    public string At(params string[] parts) => Path.Combine([Dir, .. parts]);
    public string Data => At("data");
    public string A => At("a");
    public string B => At("b");
    public AppLog Log => new(At("log"));
    public string Key1 = "", Key2 = "", Archive = "", Transfer = "", App = "", Stage = "";

    public static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    public static void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); }

    /// <summary>A catalog whose file "p" holds the text "id:p".</summary>
    public static Catalog Package(string id, string? release, string? exe, params string[] paths) =>
        new(id, "Title " + id, "1.0", [], [.. paths.Select(p => new PackageFile(p, Sha(id + ":" + p)))], exe, ReleaseId: release);

    /// <summary>Stores a catalog in root through PackageLibrary, reading it from a seed library.</summary>
    public async Task<string> Store(string root, Catalog catalog, CachedArtifact? archive = null)
    {
        var key = PackageLibrary.Key(catalog);
        foreach (var file in catalog.Files) Write(At("seed", key, "package", file.Path), catalog.Id + ":" + file.Path);
        await new PackageLibrary(root, Log).StoreAsync(new PackageLibrary(At("seed"), Log).Open(catalog), default, null, archive);
        return key;
    }

    /// <summary>A cached artifact with its owner record; keep writes only that many bytes as a .partial.</summary>
    public static string Cache(string root, string cache, string text, int? keep = null)
    {
        var sha = Sha(text);
        Write(Path.Combine(root, cache, sha + (keep is null ? ".archive" : ".partial")), keep is null ? text : text[..keep.Value]);
        JsonStore.Write(Path.Combine(root, cache, sha + ".json"), new CachedArtifact(sha, text.Length));
        return sha;
    }

    /// <summary>
    /// A: two copies of release r1 (one owning a cached archive), an unclaimed transfer archive,
    /// a partial app update and an unexplained keep.txt. B: an unfinished stage.
    /// </summary>
    public async Task Fill()
    {
        Archive = Cache(A, ".archives", "release archive");
        Key1 = await Store(A, Package("g", "r1", "x.exe", "a.dll"), new(Archive, "release archive".Length));
        Key2 = await Store(A, Package("g", "r1", "y.exe", "a.dll"));
        Transfer = Cache(A, ".archives", "other archive");
        App = Cache(A, ".app-updates", "app update bytes", 5);
        Write(At("a", "keep.txt"), "mine");
        Stage = ".dalrivel-stage-" + Guid.NewGuid().ToString("N");
        JsonStore.Write(At("b", Stage, "stage.json"), Package("s", null, "z.exe", "b.dll", "c.dll"));
        Write(At("b", Stage, "package", "b.dll"), "half");
    }

    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
}
