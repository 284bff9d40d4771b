/*
 * Builds the disk fixture that the patch tests share. It holds a temp game folder with a fake PE32
 * exe and DLLs made from seeded random bytes, a user INI, a package library, an install index, and
 * helpers that build Catalog, ReleaseDescriptor and FixManager instances. Plain and Full give
 * release-numbered catalogs whose payload bytes change with the release. Store writes a payload
 * into a separate "incoming" library and stores it through the real library, so each test goes
 * through hash checks. Dispose removes the whole root.
 */
using System.Security.Cryptography;
using System.Text;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Tests;

/// <summary>
/// A temp dir with a game folder (a PE32 exe, DLLs with known bytes, the user's INI), a package
/// library and a managed install index, plus catalogs for two releases of one patch.
/// </summary>
public sealed class GameFolder : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("dalrivel-").FullName;
    /// <summary>
    /// Each fixture draws a new exe name from a GUID, and the running-game test names its process
    /// after it.
    /// </summary>
    public readonly string Exe = "G" + Guid.NewGuid().ToString("N")[..10] + ".exe";
    public string Game => Path.Combine(Root, "games", "Game");
    public readonly AppLog Log;
    public readonly PackageLibrary Library;
    public readonly ManagedInstallIndex Index;
    /// <summary>
    /// Fixed seeds make these bytes the same in every run, so hashes and backups can be compared
    /// across steps.
    /// </summary>
    public readonly byte[] ExeBytes = Pe32(1), Engine = Bytes(2, 512), Audio = Bytes(3, 300), Hook = Bytes(4, 200);
    /// <summary>
    /// The comment line, the CRLF endings and the blank line between sections let tests check that
    /// a merge keeps the user's layout.
    /// </summary>
    public const string UserIni = "; mine\r\n[Display]\r\nVSync=0\r\n\r\n[Audio]\r\nVolume=7\r\n";

    public GameFolder()
    {
        // Log is created first because the library takes it.
        Log = new(Path.Combine(Root, "logs"));
        Library = new(Path.Combine(Root, "library"), Log);
        Index = new(Path.Combine(Root, "data"));
        Directory.CreateDirectory(Game);
        Write(Exe, ExeBytes); Write("engine.dll", Engine); Write("audio.dll", Audio); Write("hook.dll", Hook);
        Write("settings.ini", Encoding.UTF8.GetBytes(UserIni));
    }

    /// <summary>
    /// A failed recursive delete is ignored so disposal never masks a test's own failure.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }

    public void Write(string relative, byte[] bytes)
    {
        var path = Path.Combine(Game, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    public byte[] Read(string relative) => File.ReadAllBytes(Path.Combine(Game, relative));

    /// <summary>
    /// The same seed and length always give the same bytes.
    /// </summary>
    public static byte[] Bytes(int seed, int length) { var bytes = new byte[length]; new Random(seed).NextBytes(bytes); return bytes; }

    /// <summary>
    /// Hashes are lowercase hex SHA-256, the form the catalogs compare against.
    /// </summary>
    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>The smallest file LargeAddressAware accepts: a DOS header pointing at an x86 PE32 header.</summary>
    public static byte[] Pe32(int seed)
    {
        // The rest of the 0x200 random bytes stays as filler after the header fields.
        var bytes = Bytes(seed, 0x200);
        bytes[0] = (byte)'M'; bytes[1] = (byte)'Z';
        // The e_lfanew field at 0x3C points at offset 0x40, where the PE signature goes.
        BitConverter.TryWriteBytes(bytes.AsSpan(0x3C), 0x40);
        "PE\0\0"u8.CopyTo(bytes.AsSpan(0x40));
        // Machine 0x14C is i386. 0xE0 at 0x54 is the PE32 optional-header size.
        BitConverter.TryWriteBytes(bytes.AsSpan(0x44), (ushort)0x14C);
        BitConverter.TryWriteBytes(bytes.AsSpan(0x54), (ushort)0xE0);
        // Characteristics 0x0102 leave the large-address-aware bit 0x20 clear, so installing LAA
        // has something to set.
        BitConverter.TryWriteBytes(bytes.AsSpan(0x56), (ushort)0x0102);
        // The optional-header magic 0x10B marks PE32.
        BitConverter.TryWriteBytes(bytes.AsSpan(0x58), (ushort)0x10B);
        return bytes;
    }

    public static Dictionary<string, string> En(string text) => new() { ["en"] = text };

    /// <summary>Relative path to hash of every file under the game folder.</summary>
    public Dictionary<string, string> Files() => Directory.EnumerateFiles(Game, "*", SearchOption.AllDirectories)
        .ToDictionary(f => Path.GetRelativePath(Game, f).Replace('\\', '/'), f => Sha(File.ReadAllBytes(f)));

    /// <summary>
    /// The edition pins the exe, engine.dll and audio.dll hashes to build b1. hook.dll is not part
    /// of the build identity.
    /// </summary>
    public Edition Edition => new("Steam", "", "1.0", new() { [Exe] = Sha(ExeBytes), ["engine.dll"] = Sha(Engine), ["audio.dll"] = Sha(Audio) }, "b1");

    /// <summary>A plain patch: one DLL and the settings template, bound to a toggle and a conditional dropdown.</summary>
    public Catalog Plain(int release, Dictionary<string, byte[]> payload)
    {
        // Only release 2 and later add Shadows=2, which tests the update merge.
        var template = "[Display]\nVSync=1\nFPS=30\n" + (release > 1 ? "Shadows=2\n" : "");
        // The DLL seed is 10 times the release, so each release ships different fix.dll bytes.
        // Release 0 uses seed 0.
        payload["mod/fix.dll"] = Bytes(10 * release, 100);
        payload["settings.ini"] = Encoding.UTF8.GetBytes(template);
        payload["LICENSE.txt"] = Encoding.UTF8.GetBytes("Free to use, release " + release);
        // The fps dropdown is enabled only while vsync is "0", and only "30" and "60" are valid
        // values.
        var settings = new ModSettingsSchema(1, "fix-settings", [new("settings.ini", "utf-8", "reject-edit")], [
            new("vsync", "toggle", En("VSync"), En("Display"), 0, new("settings.ini", "Display", "VSync"), "1", false, TrueValue: "1", FalseValue: "0"),
            new("fps", "dropdown", En("FPS"), En("Display"), 1, new("settings.ini", "Display", "FPS"), "30", false,
                Options: [new(En("30"), "30"), new(En("60"), "60")], EnabledWhen: new("vsync", "0"))]);
        // The release number sets the version, release id and sequence; release 1 gives "1.0",
        // "r1" and 1.
        return new("game1", "Game", release + ".0", [Edition],
            payload.Select(p => new PackageFile(p.Key, Sha(p.Value), p.Key.EndsWith(".ini") ? "configuration-template" : "immutable")).ToList(),
            Exe, Settings: settings, ReleaseId: "r" + release, ReleaseSequence: release, PatchId: "p1");
    }

    /// <summary>The plain patch plus every reviewed action: LAA, an inline byte patch, an original DLL replacement and a relocating conflict profile.</summary>
    public Catalog Full(int release, Dictionary<string, byte[]> payload)
    {
        // The replacement audio uses seed 30 plus the release, never the original seed 3, so it
        // always differs from the shipped DLL.
        payload["audio.dll"] = Bytes(30 + release, 300);
        // The pattern is engine bytes 100 to 139. The patch at offset 16 inverts bytes 116 and 117
        // of engine.dll.
        var pattern = Engine.AsSpan(100, 40);
        return Plain(release, payload) with
        {
            LAA = true,
            OriginalFileReplacements = [new("audio.dll", ["b1"], En("New audio"), En("Tested"))],
            InlinePatches = [new("engine.dll", ["b1"], Convert.ToHexStringLower(pattern), 16, Convert.ToHexStringLower(pattern.Slice(16, 2)),
                Convert.ToHexStringLower([(byte)~pattern[16], (byte)~pattern[17]]), En("Fix"), En("Tested"))],
            ConflictProfiles = [new("old-hook", ["b1"], En("Old hook"), En("Moved"), En("Tested"), [new("hook.dll", Sha(Hook), "relocate", "disabled/hook.dll")])],
        };
    }

    /// <summary>Stores a package through the library, from an incoming library holding the downloaded bytes.</summary>
    public async Task<IPackageProvider> Store(Catalog catalog, Dictionary<string, byte[]> payload)
    {
        var incoming = new PackageLibrary(Path.Combine(Root, "incoming"), Log);
        foreach (var (path, bytes) in payload)
        {
            // Files are laid out as key/package/relative path, the layout the incoming library
            // opens from.
            var file = Path.Combine(incoming.Root, PackageLibrary.Key(catalog), "package", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, bytes);
        }
        // The returned provider reads from the main library, not from the incoming copy.
        return await Library.StoreAsync(incoming.Open(catalog), CancellationToken.None);
    }

    /// <summary>A signed patch release of this game listing the payload.</summary>
    public static ReleaseDescriptor Descriptor(string releaseId, long sequence, Dictionary<string, byte[]> payload) => new(1, releaseId, "p1", "patch",
        sequence + ".0", 1, sequence, "stable", new("windows", "x64"), 1, [], [new("patch", Target("patch.zip"))],
        payload.Select(p => new ManifestFile(p.Key, p.Value.Length, Sha(p.Value), p.Key.EndsWith(".ini") ? "configuration-template" : "immutable")).ToArray(),
        GameId: "game1", CompatibleBuildIds: ["b1"], SettingsSchema: Target("settings.json"), DiagnosticsProfile: Target("diagnostics.json"));

    private static TargetReference Target(string path) => new(path, new Uri("https://127.0.0.1/" + path), 1, new string('0', 64));

    public FixManager Manager(IPackageProvider provider, Action<string>? checkpoint = null, string[]? patchIds = null) => new(provider, Log, checkpoint, Index, patchIds);

    public static void Refused(string key, Action action) => Assert.Equal(key, Assert.Throws<UserFacingException>(action).Key);
}
