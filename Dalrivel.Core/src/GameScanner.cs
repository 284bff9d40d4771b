/*
 * Walks folder trees from the given roots and finds the folders that contain a catalog's candidate
 * executable. For each such folder, it hashes the catalog's files and matches them against catalog
 * editions to build a GameInstall. Scan handles the traversal and skips folders that fail with
 * logged diagnostics, while Inspect does the per-folder classification.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
namespace Dalrivel.Core;
/// <summary>
/// Discovers recognized game executables below user-selected roots and classifies their builds.
/// </summary>
/// <param name="catalogs">Common and/or game-specific identification data.</param>
/// <param name="log">Application log used for recoverable scan diagnostics.</param>
public sealed class GameScanner(IEnumerable<Catalog> catalogs, AppLog log)
{
    /// <summary>
    /// The catalogs are copied once, so the caller's sequence is enumerated only at construction.
    /// </summary>
    private readonly Catalog[] catalogs = catalogs.ToArray();
    public GameScanner(Catalog catalog, AppLog log) : this([catalog], log) { }
    /// <summary>
    /// Produces an uppercase hex SHA-256 of the whole file, which is why edition hashes are
    /// compared ignoring case.
    /// </summary>
    public static string Hash(string path) { using var file = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(file)); }
    /// <summary>
    /// Single throws unless exactly one catalog was supplied.
    /// </summary>
    public GameInstall Inspect(string folder) => Inspect(folder, catalogs.Single());
    public static GameInstall Inspect(string folder, Catalog catalog) => Inspect(folder, catalog, true);
    internal static GameInstall Inspect(string folder, Catalog catalog, bool recognizeManaged)
    {
        var path = SafePath.Under(folder, catalog.Candidate); var info = FileVersionInfo.GetVersionInfo(path); string hash = Hash(path);
        Receipt? receipt = recognizeManaged ? FixManager.ReadReceipt(folder) : null;
        // Takes the first edition that has hashes, lists the candidate, and has every listed file
        // present and accepted. A file is accepted on an exact hash match, or through a
        // managed-fix check: the two DLL checks for ".dll" files, or the large-address-aware check
        // for ".exe" files.
        var edition = catalog.Editions.FirstOrDefault(e => e.Hashes.Count > 0 && e.Hashes.ContainsKey(catalog.Candidate) && e.Hashes.All(pair => { string p = SafePath.Under(folder, pair.Key); if (!File.Exists(p)) return false; string actual = Hash(p); return actual.Equals(pair.Value, StringComparison.OrdinalIgnoreCase) || (pair.Key.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && OriginalDlls.MatchesManaged(folder, catalog, e, pair.Key, pair.Value, actual, receipt)) || (pair.Key.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && InlineBytePatches.MatchesManaged(folder, catalog, e, pair.Key, pair.Value, actual, receipt)) || (pair.Key.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && LargeAddressAware.MatchesManaged(folder, catalog, e, pair.Key, pair.Value, actual, receipt)); }));
        return new(Path.GetFullPath(folder), info.ProductName ?? "Unknown product", info.FileVersion ?? "Unknown", hash, edition?.Name, edition is null ? "Unsupported build · fixes blocked" : "Verified build · ready to fix", catalog.Id, catalog.Title, false, edition?.BuildId, catalog.Candidate);
    }
    public List<GameInstall> Scan(IEnumerable<string> roots, CancellationToken token, IProgress<string>? progress = null)
    {
        // The stack gives depth-first order. Setting lastProgress to MinValue makes the first
        // folder report immediately.
        var id = Guid.NewGuid().ToString("N"); DateTime lastProgress = DateTime.MinValue; var found = new List<GameInstall>(); var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var stack = new Stack<string>(roots);
        log.Write(LogLevel.Info, $"scan.start operationId={id}");
        while (stack.TryPop(out string? folderText)) {
            token.ThrowIfCancellationRequested();
            try {
                // folderText is overwritten so the skip log shows the normalized path; a relative
                // root throws here and is logged with its raw text.
                string folder = folderText = FolderPaths.Normalize(folderText);
                // An exception from NoLinks skips this folder and its whole subtree.
                if (!visited.Add(folder)) continue; SafePath.NoLinks(folder);
                // Progress is reported at most once per 100 ms; folders visited every 40 ms get
                // roughly every third one reported.
                if ((DateTime.UtcNow - lastProgress).TotalMilliseconds >= 100) { progress?.Report(folder); lastProgress = DateTime.UtcNow; }
                foreach (var catalog in catalogs) {
                    token.ThrowIfCancellationRequested();
                    if (!File.Exists(SafePath.Under(folder, catalog.Candidate))) continue;
                    // A failing catalog is logged and the other catalogs still run, while
                    // cancellation still propagates. One folder can yield several installs.
                    try { found.Add(Inspect(folder, catalog)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception) { log.Write(LogLevel.Info, $"scan.candidate_failed operationId={id} gameId={catalog.Id} error={ex.GetType().Name}"); }
                }
                // Folders starting with ".dalrivel" are never descended into.
                foreach (string child in Directory.EnumerateDirectories(folder)) if (!Path.GetFileName(child).StartsWith(".dalrivel", StringComparison.OrdinalIgnoreCase)) stack.Push(child);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or ArgumentException) { log.Write(LogLevel.Debug, $"scan.skipped operationId={id} path={folderText} error={ex.GetType().Name}"); }
        }
        log.Write(LogLevel.Info, $"scan.complete operationId={id} count={found.Count}"); return found;
    }
}
