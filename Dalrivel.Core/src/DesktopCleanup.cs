/*
 * Removes the app's local footprint in two phases. Prepare collects every managed game receipt and
 * hashes every owned file in the data root and each download folder into a DesktopCleanupPlan.
 * Continue later restores each game to its recorded baseline and only then deletes exactly those
 * hashed files. Validate guards both phases by requiring each planned path to match a fixed
 * ownership pattern under an allowed root. Data is re-hashed before and after game restoration and
 * again per file just before deletion, so any change stops the run with RemovalProblem; files
 * already gone are skipped, so an interrupted Continue can be rerun with the same plan.
 */
using Dalrivel.Contracts;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Dalrivel.Core;

/// <summary>Durable two-phase removal. Data bytes are deleted only after baselines are restored and exact targets are named.</summary>
public sealed class DesktopCleanup {
  readonly AppLog log;
  /// <summary>
  /// Optional progress hook; Continue reports "game-restored" per game, "games-restored",
  /// "data-removed:N" per deleted file and finally "data-removed".
  /// </summary>
  readonly Action<string>? checkpoint;
  /// <summary>
  /// Optional guard invoked at the start of Prepare and Continue and before every game and file
  /// step; returning nothing, it can stop the work only by throwing.
  /// </summary>
  readonly Action? requireIdle;

  public DesktopCleanup(string data, AppLog log, Action<string>? checkpoint = null, Action? requireIdle = null) {
    this.log = log;
    this.checkpoint = checkpoint;
    this.requireIdle = requireIdle;
    // Normalized once so the exact comparison with plan.DataRoot in Validate and the root check in
    // Continue line up.
    DataRoot = FolderPaths.Normalize(data);
  }
  public string DataRoot { get; }
  /// <summary>
  /// Built fresh on each access; no index state is cached here.
  /// </summary>
  public ManagedInstallIndex Index => new(DataRoot);
  string Under(string path) => SafePath.Under(DataRoot, path);
  /// <summary>
  /// True only for exactly 64 ASCII hex digits in either case, the shape of a SHA-256 hex name.
  /// </summary>
  static bool Hex(string value) => value.Length == 64 && value.All(char.IsAsciiHexDigit);
  /// <summary>
  /// The default limit is 32L &lt;&lt; 20 = 33,554,432 bytes; the link and size checks run before
  /// parsing, so an oversized or linked file throws instead of being read.
  /// </summary>
  static T Read<T>(string path, long limit = 32L << 20) {
    SafePath.NoLinks(path);
    ReleaseDocuments.Require(new FileInfo(path).Length <= limit, "Local removal metadata exceeds its limit");
    return JsonStore.Read<T>(path);
  }
  /// <summary>
  /// Finish deletes this marker once removal completes.
  /// </summary>
  public void MarkPending(string operation) => JsonStore.Write(Under("removal.pending"), operation);
  public void Finish() {
    File.Delete(Under("removal.pending"));
    var reservation = Under("managed-installs.lock");
    // The reservation lock is removed only when empty; a lock with contents is left in place.
    if (File.Exists(reservation) && new FileInfo(reservation).Length == 0) File.Delete(reservation);
    // DeleteEmpty removes each folder only if nothing is left in it, so folders still holding
    // files survive.
    foreach (var relative in new[] { "Downloads", "setup-runtime", "content-cache", "recognition", "release-history", "release-trust", "update-requests" })
      DeleteEmpty(Under(relative));
  }

  /// <summary>
  /// Hex is lowercase, the form that Validate, Verify and the delete loop compare against, and kind
  /// is always "immutable", which Validate requires.
  /// </summary>
  static async Task<ManifestFile> Inventory(string root, string path, CancellationToken ct) {
    await using var input = new FileStream(SafePath.Under(root, path), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
    return new(path, input.Length, Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct)), "immutable");
  }
  /// <summary>Names exact files after every protected game is confirmed closed.</summary>
  public async Task<DesktopCleanupPlan> Prepare(CancellationToken ct = default) {
    requireIdle?.Invoke();
    // Keys are normalized and matched ignoring case, so index, library and exclusion entries for
    // one folder collapse into a single set member.
    var known = Index.Read().ToDictionary(entry => FolderPaths.Normalize(entry.Folder), StringComparer.OrdinalIgnoreCase);
    var folders = new HashSet<string>(known.Keys, StringComparer.OrdinalIgnoreCase);
    // A missing preferences file is replaced by a default record; an existing one may be at most 1
    // << 20 = 1,048,576 bytes.
    var preferences = File.Exists(Under("preferences.json")) ? Read<AppPreferences>(Under("preferences.json"), 1 << 20) : new AppPreferences("auto", LogLevel.Info, null, null, false, null, null, true);
    if (File.Exists(Under("library.json")))
      foreach (var game in Read<LibraryState>(Under("library.json")).Games) folders.Add(FolderPaths.Normalize(game.Folder));
    foreach (var excluded in preferences.ExcludedGameFolders ?? []) folders.Add(FolderPaths.Normalize(excluded));
    ReleaseDocuments.Require(folders.Count <= 10_000, "Too many game folders in removal inventory");
    var games = new List<RemovalGame>();
    foreach (var folder in folders) {
      ct.ThrowIfCancellationRequested();
      SafePath.NoLinks(folder);
      if (!Directory.Exists(folder)) {
        // A folder the install index manages must exist, since its game can't be restored
        // otherwise; folders known only from the library or exclusions are skipped when absent.
        if (known.ContainsKey(folder)) throw new RemovalProblem("RemovalGameUnavailable", folder);
        continue;
      }
      // Asset-pack receipts and the main receipt each become a separate RemovalGame, so one folder
      // can appear several times in the plan.
      var receipts = FixManager.AssetPackReceipts(folder).ToList();
      var main = FixManager.ReadReceipt(folder);
      if (main != null) receipts.Add(main);
      foreach (var receipt in receipts) {
        // A receipt without its own catalog falls back to the index entry's catalog; with neither,
        // the folder is refused.
        var catalog = receipt.InstalledCatalog ?? known.GetValueOrDefault(folder)?.Catalog;
        if (catalog == null) throw new RemovalProblem("RemovalLegacyReceipt", folder);
        GameProcessGuard.RequireClosed(folder, catalog, receipt.GameExecutables);
        games.Add(new(folder, catalog, receipt));
      }
    }
    // Covers every previous download folder plus the current one, or the Downloads folder under
    // the data root when none is set.
    var downloads = FolderPaths.Distinct((preferences.PreviousDownloadFolders ?? []).Append(preferences.DownloadFolder ?? Under("Downloads"))).ToArray();
    ReleaseDocuments.Require(downloads.Length <= 100, "Too many download folders in removal inventory");
    var files = new Dictionary<string, RemovalDataFile>(StringComparer.OrdinalIgnoreCase);
    // Keyed by full path, so a file reached twice is hashed again and the later entry replaces the
    // earlier one; absent files are skipped.
    async Task add(string root, string relative) {
      var path = SafePath.Under(root, relative);
      if (!File.Exists(path)) return;
      files[path] = new(root, await Inventory(root, relative, ct));
      ReleaseDocuments.Require(files.Count <= 50_000, "Removal data inventory exceeds its limit");
    }
    // Lock files are accepted only when empty; any content aborts the whole plan.
    async Task addEmptyLock(string root, string relative) {
      var path = SafePath.Under(root, relative);
      if (!File.Exists(path)) return;
      ReleaseDocuments.Require(new FileInfo(path).Length == 0, "Unexplained download lock contents");
      await add(root, relative);
    }
    foreach (var root in downloads) {
      SafePath.NoLinks(root);
      if (!Directory.Exists(root)) {
        // An absent folder is skipped only when its volume root exists; a missing volume throws so
        // its data isn't passed over as already gone.
        if (!Directory.Exists(Path.GetPathRoot(root))) throw new RemovalProblem("RemovalDownloadUnavailable", root);
        continue;
      }
      foreach (var directory in Directory.EnumerateDirectories(root)) {
        var name = Path.GetFileName(directory);
        // The slice from index 16 on must be a 32-digit "N" GUID, giving names such as
        // ".dalrivel-stage-" followed by 32 hex digits.
        if (name.StartsWith(".dalrivel-stage-", StringComparison.Ordinal) && Guid.TryParseExact(name[16..], "N", out _)) {
          var metadata = SafePath.Under(directory, "stage.json");
          // The catalog comes from stage.json, else from package.json; a stage with neither is
          // left out entirely.
          var catalog = File.Exists(metadata) ? Read<Catalog>(metadata) : File.Exists(SafePath.Under(directory, "package.json")) ? Read<StoredPackage>(SafePath.Under(directory, "package.json")).Catalog : null;
          if (catalog == null) continue;
          ReleaseDocuments.Require(catalog.Files.Count <= 10_000, "Staged download inventory exceeds limit");
          // Paths are relative to the download root, as the stage folder name, "/package/", then
          // the catalog path, matching the staged pattern Validate checks.
          foreach (var file in catalog.Files) await add(root, $"{name}/package/{file.Path}");
          await add(root, $"{name}/stage.json");
          await add(root, $"{name}/package.json");
          await add(root, $"{name}/package.json.tmp");
          continue;
        }
        // Other entries count only as package folders named by a 64-digit hex key; anything else
        // in the download root is ignored.
        if (!Hex(name)) continue;
        var packagePath = SafePath.Under(directory, "package.json");
        if (!File.Exists(packagePath)) continue;
        var package = Read<StoredPackage>(packagePath);
        // The stored key, the folder name and the key computed from the catalog must all agree
        // before the package is verified and listed.
        ReleaseDocuments.Require(package.Key == name && PackageLibrary.Key(package.Catalog) == name, "Downloaded package ownership changed");
        PackageLibrary.Verify(new PackageLibrary(root, log).Open(package.Catalog));
        foreach (var file in package.Catalog.Files) await add(root, $"{name}/package/{file.Path}");
        await add(root, $"{name}/package.json");
        await addEmptyLock(root, $"{name}.lock");
      }
      foreach (var relative in new[] { ".archives", ".app-updates" }) {
        var directory = SafePath.Under(root, relative);
        if (!Directory.Exists(directory)) continue;
        foreach (var ownerPath in Directory.EnumerateFiles(directory, "*.json")) {
          var stem = Path.GetFileNameWithoutExtension(ownerPath);
          if (!Hex(stem)) continue;
          var owner = Read<CachedArtifact>(ownerPath, 4096);
          // The owner record must name the same hash as its file stem and a length from 1 up to 2L
          // << 30 = 2,147,483,648 bytes.
          ReleaseDocuments.Require(owner.Sha256 == stem && owner.Length is > 0 and <= 2L << 30, "Invalid download owner");
          if (File.Exists(SafePath.Under(directory, stem + ".archive"))) {
            var item = await Inventory(directory, stem + ".archive", ct);
            // A kept archive must still hash to its stem and match the owner's length, or the plan
            // fails.
            ReleaseDocuments.Require(item.Sha256 == stem && item.Length == owner.Length, "Modified download preserved");
            await add(root, $"{relative}/{stem}.archive");
          }
          var partial = SafePath.Under(directory, stem + ".partial");
          // A partial download can't exceed the full artifact length; the add below skips it when
          // absent.
          if (File.Exists(partial)) ReleaseDocuments.Require(new FileInfo(partial).Length <= owner.Length, "Invalid partial download length");
          await add(root, $"{relative}/{stem}.partial");
          // The 9 skipped characters are ".invalid-", so only names ending in a 32-digit "N" GUID
          // are taken.
          foreach (var invalid in Directory.EnumerateFiles(directory, stem + ".invalid-*")) if (Guid.TryParseExact(Path.GetFileName(invalid)[(stem.Length + 9)..], "N", out _)) await add(root, $"{relative}/{Path.GetFileName(invalid)}");
          await add(root, $"{relative}/{stem}.json");
          await addEmptyLock(root, $"{relative}/{stem}.lock");
        }
      }
      // Hex-named locks are picked up even without a package folder or owner record; ones already
      // listed are hashed again and replace their entry.
      foreach (var lockPath in Directory.EnumerateFiles(root, "*.lock")) if (Hex(Path.GetFileNameWithoutExtension(lockPath))) await addEmptyLock(root, Path.GetFileName(lockPath));
      foreach (var relative in new[] { ".archives", ".app-updates" }) {
        if (!Directory.Exists(SafePath.Under(root, relative))) continue;
        foreach (var lockPath in Directory.EnumerateFiles(SafePath.Under(root, relative), "*.lock")) if (Hex(Path.GetFileNameWithoutExtension(lockPath))) await addEmptyLock(root, relative + "/" + Path.GetFileName(lockPath));
      }
    }
    // Fixed data-root files are added only when present.
    foreach (var relative in new[] { "preferences.json", "library.json", "managed-installs.json", "dalrivel.log", "dalrivel.log.previous" }) await add(DataRoot, relative);
    foreach (var folder in new[] { "content-cache", "recognition", "release-history", "release-trust", "update-requests" }) {
      var directory = Under(folder);
      if (Directory.Exists(directory)) foreach (var path in Directory.EnumerateFiles(directory)) {
        var relative = folder + "/" + Path.GetFileName(path);
        // Only names matching IsDataPath are taken, so unrelated files in these folders stay out
        // of the plan.
        if (IsDataPath(relative)) await add(DataRoot, relative);
      }
    }
    var planned = new DesktopCleanupPlan(DataRoot, downloads, [.. games], [.. files.Values]);
    // Any collected path the ownership patterns reject fails here, before the plan is returned.
    Validate(planned);
    return planned;
  }
  /// <summary>
  /// Relative paths use forward slashes; cache and recognition entries are 64-hex-digit JSON names,
  /// optionally ending in .tmp or a 32-digit lowercase hex suffix.
  /// </summary>
  private static bool IsDataPath(string path) => path is "preferences.json" or "library.json" or "managed-installs.json" or "dalrivel.log" or "dalrivel.log.previous" ||
    Regex.IsMatch(path, "^(content-cache|recognition)/[a-fA-F0-9]{64}\\.json(\\.tmp|\\.[a-f0-9]{32})?$") ||
    Regex.IsMatch(path, "^release-history/(discovery\\.json(\\.tmp)?|(asset-)?catalog-history\\.json(\\.tmp)?|catalog-history\\.lock)$") ||
    Regex.IsMatch(path, "^release-trust/((root|timestamp|snapshot|targets|app|patches)\\.json|\\.metadata\\.lock)$") ||
    Regex.IsMatch(path, "^update-requests/[a-f0-9]{32}\\.(json|claimed)$");
  /// <summary>
  /// Accepts package and stage folder contents plus hex-named lock, owner, archive, partial and
  /// invalid files at the root or under .archives or .app-updates.
  /// </summary>
  private static bool IsDownloadPath(string path) =>
    Regex.IsMatch(path, "^[a-fA-F0-9]{64}/(package/.+|package\\.json)$") ||
    Regex.IsMatch(path, "^\\.dalrivel-stage-[a-f0-9]{32}/(package/.+|stage\\.json|package\\.json(\\.tmp)?)$") ||
    Regex.IsMatch(path, "^((\\.archives|\\.app-updates)/)?[a-fA-F0-9]{64}\\.(lock|json|archive|partial|invalid-[a-f0-9]{32})$");
  public void Validate(DesktopCleanupPlan plan) {
    // DataRoot must equal this instance's root exactly, and the counts must stay within the limits
    // Prepare enforces.
    ReleaseDocuments.Require(plan.DataRoot == DataRoot && plan.Games.Length <= 10_000 && plan.Files.Length <= 50_000 && plan.DownloadRoots.Length <= 100, "Invalid full removal plan");
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var item in plan.Files) {
      var path = SafePath.Under(item.Root, item.File.Path);
      // Each path must be unique, carry a 64-hex hash and kind "immutable", and fit the data
      // patterns under DataRoot or the download patterns under a listed download root.
      ReleaseDocuments.Require(seen.Add(path) && item.File.Length >= 0 && Hex(item.File.Sha256) && item.File.Kind == "immutable" &&
        ((item.Root == DataRoot && IsDataPath(item.File.Path)) || (plan.DownloadRoots.Contains(item.Root) && IsDownloadPath(item.File.Path))), "Removal plan names unowned data");
    }
    // The folder must be absolute and, once normalized, equal the receipt's own folder ignoring
    // case.
    foreach (var game in plan.Games) ReleaseDocuments.Require(Path.IsPathFullyQualified(game.Folder) && FolderPaths.Normalize(game.Folder).Equals(game.Receipt.Folder, StringComparison.OrdinalIgnoreCase) && game.Catalog != null, "Invalid removal game identity");
  }
  public async Task Continue(DesktopCleanupPlan plan, CancellationToken ct = default) {
    requireIdle?.Invoke();
    Validate(plan);
    // Rejects a plan whose data changed since Prepare before any game is touched.
    await VerifyData(plan, ct);
    foreach (var item in plan.Games) {
      requireIdle?.Invoke();
      ct.ThrowIfCancellationRequested();
      try {
        if (!Directory.Exists(item.Folder)) throw new RemovalProblem("RemovalGameUnavailable", item.Folder);
        // Up to two removal passes run; the loop ends once no receipt is found, and the Require
        // below fails if one still remains after the second pass.
        for (var attempt = 0; attempt < 2; attempt++) {
          // For an asset-pack catalog the receipt is looked up by its PatchId; otherwise the null
          // argument reads the main receipt.
          var receipt = FixManager.ReadReceipt(item.Folder, item.Catalog.AssetPack == null ? null : item.Catalog.PatchId);
          if (receipt == null) break;
          if (receipt.GameId != item.Receipt.GameId || receipt.PatchId != item.Receipt.PatchId) throw new InvalidDataException("Managed patch identity changed during removal");
          // Without an installed catalog the plan's catalog is wrapped in Metadata, whose Open
          // always throws, so this removal can restore files but never write new payloads.
          var manager = receipt.InstalledCatalog == null ? new FixManager(new Metadata(item.Catalog), log) : FixManager.ForInstalled(receipt, log);
          await Task.Run(() => manager.Remove(item.Folder, false), ct);
        }
        ReleaseDocuments.Require(FixManager.ReadReceipt(item.Folder, item.Catalog.AssetPack == null ? null : item.Catalog.PatchId) == null, "Game recovery did not finish");
        foreach (var entry in item.Receipt.Files.Where(f => f.Active)) {
          var path = SafePath.Under(item.Folder, entry.Path);
          // Each active entry's file must now hash to its BeforeHash, where a missing file matches
          // only a null BeforeHash.
          ReleaseDocuments.Require(string.Equals(File.Exists(path) ? GameScanner.Hash(path) : null, entry.BeforeHash, StringComparison.OrdinalIgnoreCase), "Restored game baseline differs from its removal record");
        }
        checkpoint?.Invoke("game-restored");
      } catch (RemovalProblem) {
        throw;
      } catch (Exception ex) when (ex is not OperationCanceledException) { throw new RemovalProblem("RemovalGameBlocked", item.Folder, ex); }
    }
    checkpoint?.Invoke("games-restored");
    // Data is verified again after restoration, right before the first deletion.
    await VerifyData(plan, ct);
    var count = 0;
    foreach (var item in plan.Files) {
      requireIdle?.Invoke();
      ct.ThrowIfCancellationRequested();
      var path = SafePath.Under(item.Root, item.File.Path);
      // Files already gone are skipped, so a rerun after an interrupted delete loop picks up where
      // it stopped.
      if (!File.Exists(path)) continue;
      // FileShare.Delete lets File.Delete succeed while this handle is open, so the hash is
      // checked on the same open file that is then removed.
      await using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete, 1 << 16, true)) {
        if (input.Length != item.File.Length || Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct)) != item.File.Sha256) throw new RemovalProblem("RemovalDataChanged", path);
        ct.ThrowIfCancellationRequested();
        File.Delete(path);
      }
      // count is read before incrementing, so the first deleted file reports "data-removed:0".
      checkpoint?.Invoke("data-removed:" + count++);
    }
    foreach (var root in plan.Files.Select(f => f.Root).Distinct(StringComparer.OrdinalIgnoreCase)) {
      // Parent folders are sorted longest first so children are tried before their parents; any
      // folder still holding entries is left.
      foreach (var directory in plan.Files.Where(f => f.Root.Equals(root, StringComparison.OrdinalIgnoreCase)).SelectMany(f => Parents(root, SafePath.Under(root, f.File.Path))).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(p => p.Length)) DeleteEmpty(directory);
      // Empty download roots are removed too; the data root itself always stays.
      if (root != DataRoot) DeleteEmpty(root);
    }
    checkpoint?.Invoke("data-removed");
  }
  static IEnumerable<string> Parents(string root, string file) {
    // Yields ancestors nearest first and stops before root, e.g. root D:\dl and file
    // D:\dl\abc\package\x.bin give D:\dl\abc\package, then D:\dl\abc.
    for (var parent = Path.GetDirectoryName(file); parent != null && !parent.Equals(root, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent)) yield return parent;
  }
  async Task VerifyData(DesktopCleanupPlan plan, CancellationToken ct) {
    // A download root whose volume root is missing throws, matching the check Prepare makes.
    foreach (var root in plan.DownloadRoots) if (!Directory.Exists(Path.GetPathRoot(root))) throw new RemovalProblem("RemovalDownloadUnavailable", root);
    // Only files still present are re-hashed; missing ones are tolerated.
    foreach (var item in plan.Files) if (File.Exists(SafePath.Under(item.Root, item.File.Path))) await Verify(item, ct);
  }
  static async Task Verify(RemovalDataFile item, CancellationToken ct) {
    var now = await Inventory(item.Root, item.File.Path, ct);
    if (now.Length != item.File.Length || now.Sha256 != item.File.Sha256) throw new RemovalProblem("RemovalDataChanged", SafePath.Under(item.Root, item.File.Path));
  }
  /// <summary>
  /// The link check runs first, then only an existing folder with no entries is deleted.
  /// </summary>
  public static void DeleteEmpty(string directory) { SafePath.NoLinks(directory); if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory); }
  sealed record Metadata(Catalog Catalog) : IPackageProvider {
    public Stream Open(string path) => throw new InvalidOperationException("Removal never installs new payloads");
  }
}
