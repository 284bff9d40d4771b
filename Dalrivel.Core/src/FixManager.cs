/*
 * Installs, updates, removes and re-configures a package's files in a game folder as journaled
 * transactions that can be recovered. Each public operation takes a per-folder mutex, checks the
 * game is closed, and validates the receipt kept in the marker directory against the files on
 * disk. New bytes are staged under a "transaction-<id>" work directory, and a journal moves from
 * Preparing to Applying to Committed. Commit then replaces files one at a time, re-checking hashes
 * before and after each step. A leftover journal means the operation was interrupted: Remove then
 * rolls the folder back to the journal's previous receipt.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

/// <summary>
/// The checkpoint callback receives "prepared" once staging is durable and "applied:&lt;index&gt;"
/// after each committed change. installIndex, when given, is told when an install begins and when a
/// folder is forgotten. assetPrerequisitePatchIds is only passed on to
/// AssetPackPrerequisite.Assess.
/// </summary>
public sealed class FixManager(IPackageProvider provider, AppLog log, Action<string>? checkpoint = null, ManagedInstallIndex? installIndex = null, string[]? assetPrerequisitePatchIds = null)
{
    private IPackageProvider Provider => provider;
    private AppLog Log => log;
    private Action<string>? Checkpoint => checkpoint;
    /// <summary>
    /// Operation is one of Install, Update, Remove or Settings, and State is one of Preparing,
    /// Applying or Committed (ValidateJournal enforces both). Changes is ordered, and Commit and
    /// recovery walk it by index. Previous and Next are the receipts before and after; Next is null
    /// for a removal.
    /// </summary>
    private sealed record Journal(string Operation, string Id, string State, Receipt? Previous, Receipt? Next, List<Change> Changes);
    private readonly ManagedInstallIndex? _installIndex = installIndex;
    /// <summary>
    /// A null OldHash means the path did not exist before the change. A null NewHash means the
    /// change deletes the path.
    /// </summary>
    private sealed record Change(string Path, string? OldHash, string? NewHash);
    /// <summary>
    /// A base patch catalog has no AssetPack and maps to ".dalrivel-backup". An asset pack catalog
    /// must carry a PatchId, or reading Marker throws.
    /// </summary>
    private string Marker => MarkerFor(Provider.Catalog.AssetPack is null ? null : Provider.Catalog.PatchId ?? throw new InvalidDataException("Asset pack identity missing"));
    /// <summary>
    /// Turns an asset pack id into its marker directory name, for example "abc" becomes
    /// ".dalrivel-assets-abc". A null id means the base patch marker. Any id that fails
    /// ReleaseDocuments.Id is rejected before it can become part of a path.
    /// </summary>
    public static string MarkerFor(string? assetPackId)
    {
        if (assetPackId is null) return ".dalrivel-backup";
        if (!ReleaseDocuments.Id(assetPackId)) throw new InvalidDataException("Invalid asset pack identity");
        return ".dalrivel-assets-" + assetPackId;
    }
    /// <summary>
    /// Read only by CheckOtherOwners, for the asset pack prerequisite check.
    /// </summary>
    private readonly string[]? _assetPrerequisitePatchIds = assetPrerequisitePatchIds;
    /// <summary>
    /// When a manual baseline is supplied, its immutable file hashes become the known set that
    /// PlanConflicts uses to accept DLLs already matching that release. ToDictionary throws if the
    /// baseline lists the same path twice, ignoring case.
    /// </summary>
    public ConflictPlan? PreviewConflicts(string folder, ReleaseDescriptor? manualBaseline = null) { using (Lock(folder)) { var old = GetReceipt(folder); if (old is not null && old.State != "Installed") throw new UserFacingException("StateUnknown"); var known = manualBaseline is null ? null : manualBaseline.Files.Where(f => f.Kind == "immutable").ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase); return PlanConflicts(folder, old, known); } }
    /// <summary>
    /// Builds the list of conflict actions needing user review, or returns null when there is
    /// nothing to review. "expected" maps every path the plan touches to its current disk hash, and
    /// the fingerprint hashes the whole plan together with those hashes. Apply repeats this
    /// planning and requires the same fingerprint as the reviewed plan, so any file change after
    /// review is caught.
    /// </summary>
    private ConflictPlan? PlanConflicts(string folder, Receipt? old, IReadOnlyDictionary<string, string>? knownManual = null)
    {
        var catalog = Provider.Catalog;
        OriginalDlls.Validate(catalog);
        InlineBytePatches.Validate(catalog);
        ConflictProfile.Validate(catalog.ConflictProfiles, catalog.Editions.Select(e => e.BuildId).OfType<string>(), catalog.Files.Select(f => f.Path), catalog.Editions.SelectMany(e => e.Hashes.Keys), catalog.Conflicts ?? []);
        var install = GameScanner.Inspect(folder, catalog);
        if (!install.Supported) throw new UserFacingException("ErrorUnsupported");
        var profiles = new List<ConflictProfile>(); var expected = new SortedDictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Profiles from the previously installed catalog count as applied if any of their actions
        // has an active receipt entry whose BeforeHash equals the action's Sha256. An applied
        // profile must reappear unchanged in the new catalog, otherwise its effects could not be
        // carried forward.
        foreach (var previous in old?.InstalledCatalog?.ConflictProfiles ?? [])
        {
            if (previous.Actions.Any(a => old.Files.Any(f => f.Active && f.Path.Equals(a.Path, StringComparison.OrdinalIgnoreCase) && Same(f.BeforeHash, a.Sha256))) && catalog.ConflictProfiles?.Any(p => EqualRule(previous, p)) != true) throw new UserFacingException("ConflictLayoutUnsupported");
        }
        foreach (var profile in catalog.ConflictProfiles ?? [])
        {
            // Profiles that do not list the detected build are skipped entirely.
            if (!profile.BuildIds.Contains(install.BuildId!)) continue;
            // Migrating means the old catalog held an identical rule and every action path is
            // still actively managed with the expected original hash. In that case the live files
            // no longer show the source state.
            bool migrating = old?.InstalledCatalog?.ConflictProfiles?.Any(p => EqualRule(p, profile)) == true && profile.Actions.All(a => old.Files.Any(f => f.Active && f.Path.Equals(a.Path, StringComparison.OrdinalIgnoreCase) && Same(f.BeforeHash, a.Sha256)));
            // Source state means every action path currently hashes to the action's Sha256. An
            // action with a null Sha256 matches only a missing file, because Same treats two nulls
            // as equal.
            bool sourceState = profile.Actions.All(a => Same(HashOrNull(Safe(folder, a.Path)), a.Sha256));
            if (!migrating && !sourceState) continue;
            foreach (var action in profile.Actions)
            {
                string? sourceHash = HashOrNull(Safe(folder, action.Path));
                // A path claimed by two selected profiles would receive two conflicting
                // instructions, so it is rejected as ambiguous.
                if (!expected.TryAdd(action.Path, sourceHash)) throw new UserFacingException("ConflictAmbiguous");
                if (action.Destination is not null)
                {
                    string? destinationHash = HashOrNull(Safe(folder, action.Destination));
                    var alreadyMigrated = old?.Files.SingleOrDefault(f => f.Active && f.Kind == "conflict-relocated" && f.Path.Equals(action.Destination, StringComparison.OrdinalIgnoreCase));
                    // A destination directory is always refused. A destination file is allowed
                    // only when migrating, the old receipt holds it active as
                    // "conflict-relocated", and it still hashes to the action's Sha256, meaning it
                    // is the intact earlier relocation.
                    if (Directory.Exists(Safe(folder, action.Destination)) || (destinationHash is not null && (!migrating || alreadyMigrated is null || !Same(destinationHash, action.Sha256)))) throw new UserFacingException("ErrorOccupied", action.Destination);
                    if (!expected.TryAdd(action.Destination, destinationHash)) throw new UserFacingException("ConflictAmbiguous");
                }
            }
            profiles.Add(profile);
        }
        // Each original file replacement records the current hash of its target, so edits made
        // after review change the fingerprint.
        foreach (var rule in catalog.OriginalFileReplacements ?? []) expected.Add(rule.Path, HashOrNull(Safe(folder, rule.Path)));
        var patches = catalog.InlinePatches ?? [];
        // Inline byte patches need the target to exist. A previous owner of the path may only be
        // an inline patch or an immutable file. The unpatched bytes come from the live file, or
        // from the backed-up original once the path is managed.
        foreach (var rule in patches)
        {
            string? installed = HashOrNull(Safe(folder, rule.Path));
            if (installed is null) throw new UserFacingException("ErrorOccupied", rule.Path);
            var existing = old?.Files.SingleOrDefault(f => f.Active && f.Path.Equals(rule.Path, StringComparison.OrdinalIgnoreCase));
            if (existing is not null && existing.Kind is not ("inline-byte-patch" or "immutable")) throw new UserFacingException("ErrorModified", rule.Path, Safe(folder, ".dalrivel-backup"));
            var source = existing is null ? Safe(folder, rule.Path) : Original(Safe(folder, ".dalrivel-backup"), old!, rule.Path);
            // The approved hash comes from the edition of the detected build. A path missing from
            // that edition's hash list skips the approval check.
            string? approved = install.BuildId is null ? null : catalog.Editions.Single(e => e.BuildId == install.BuildId).Hashes.GetValueOrDefault(rule.Path);
            if (approved is not null && !Same(HashOrNull(source), approved)) throw new UserFacingException("ErrorChangedDuring", rule.Path);
            // PatchedHash is a dry run that confirms the rule applies to these bytes. A rule that
            // cannot apply is reported as a modified file.
            try { InlineBytePatches.PatchedHash(source, rule); } catch (InvalidDataException) { throw new UserFacingException("ErrorModified", rule.Path, Safe(folder, ".dalrivel-backup")); }
            expected.Add(rule.Path, installed);
        }
        // The large-address-aware executable joins the plan only when the catalog enables LAA.
        var candidate = catalog.LAA ? catalog.Candidate : null;
        if (candidate is not null && !expected.TryAdd(candidate, HashOrNull(Safe(folder, candidate)))) throw new UserFacingException("ConflictAmbiguous");
        // These paths are handled by editions or conflict profiles, so the DLL scan below skips
        // them.
        var owned = catalog.Editions.SelectMany(e => e.Hashes.Keys).Concat((catalog.ConflictProfiles?.SelectMany(p => p.Actions).SelectMany(a => a.Destination is null ? [a.Path] : new[] { a.Path, a.Destination }) ?? [])).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var observed = new List<ObservedDllReplacement>();
        // Scans the package's immutable DLLs that nothing else in the plan or the old receipt
        // accounts for, looking for a different DLL already sitting at that path.
        foreach (var file in catalog.Files.Where(f => f.Kind == "immutable" && Path.GetExtension(f.Path).Equals(".dll", StringComparison.OrdinalIgnoreCase)))
        {
            if (owned.Contains(file.Path) || expected.ContainsKey(file.Path) || old?.Files.Any(f => f.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase)) == true) continue;
            string? observedHash = HashOrNull(Safe(folder, file.Path));
            if (observedHash is not null && !Same(observedHash, file.Sha256))
            {
                // Without a trusted release identity, keep the existing conservative
                // native DLL conflict UI. Only reviewed updates/adoption can proceed
                // with the explicit trusted-release condition.
                if (knownManual is null || !knownManual.TryGetValue(file.Path, out string? approved) || !Same(observedHash, approved))
                {
                    expected.Add(file.Path, observedHash);
                    observed.Add(new(file.Path, observedHash, file.Sha256));
                }
            }
        }
        // Returns null only when no profile, replacement, observed DLL, LAA candidate or inline
        // patch applies. Apply then requires no reviewed plan, since two null fingerprints compare
        // equal.
        if (profiles.Count == 0 && (catalog.OriginalFileReplacements ?? []).Length == 0 && observed.Count == 0 && candidate is null && patches.Length == 0) return null;
        // The game path is uppercased so that case variants of one folder give the same
        // fingerprint. Every plan part and every expected hash feeds the SHA-256, so a single
        // changed file hash yields a different fingerprint.
        string fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { game = Path.GetFullPath(folder).ToUpperInvariant(), mod = catalog.Id, releaseId = catalog.ReleaseId, releaseSequence = catalog.ReleaseSequence, buildId = install.BuildId, profiles, replacements = catalog.OriginalFileReplacements ?? [], observed, candidate, patches, expected }, PatchImportManifest.Json)));
        // The release label falls back to PackageVersion for catalogs without a ReleaseId.
        return new(Path.GetFullPath(folder), catalog.ReleaseId ?? catalog.PackageVersion, install.BuildId, profiles.ToArray(), fingerprint, catalog.OriginalFileReplacements ?? [], observed.ToArray(), candidate, patches);
    }

    /// <summary>
    /// Two profiles are equal only if their full JSON serializations match, so any differing
    /// property makes them different rules.
    /// </summary>
    private static bool EqualRule(ConflictProfile first, ConflictProfile second) => JsonElement.DeepEquals(JsonSerializer.SerializeToElement(first, PatchImportManifest.Json), JsonSerializer.SerializeToElement(second, PatchImportManifest.Json));

    /// <summary>
    /// Stages the reviewed conflict actions into the shared entries, nextPaths and changes. A
    /// destination receives a verified copy of the source. A source that the package does not
    /// replace itself is scheduled for deletion and recorded as disabled.
    /// </summary>
    private void StageConflicts(string folder, string backup, string work, Receipt? old, ConflictPlan? plan, Dictionary<string, BackupEntry> entries, HashSet<string> nextPaths, List<Change> changes)
    {
        foreach (var action in plan?.Profiles.SelectMany(p => p.Actions) ?? [])
        {
            entries.TryGetValue(action.Path, out var existing);
            // A path that is already managed keeps its earlier original hash. Otherwise the
            // action's Sha256 is the original, since planning checked the file against it.
            string? before = existing?.BeforeHash ?? action.Sha256;
            string? currentSource = HashOrNull(Safe(folder, action.Path));
            if (action.Destination is not null)
            {
                string copy = Safe(work, "next/" + action.Destination);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                // When the source is already managed, its live bytes are no longer the original,
                // so the copy comes from the backup.
                File.Copy(existing is null ? Safe(folder, action.Path) : Original(backup, old!, action.Path), copy);
                if (!Same(GameScanner.Hash(copy), action.Sha256)) throw new UserFacingException("ErrorChangedDuring", action.Path);
                string? currentDestination = HashOrNull(Safe(folder, action.Destination));
                // BeforeHash is null because the destination had no original. Removal therefore
                // deletes the relocated copy instead of restoring anything there.
                entries[action.Destination] = new(action.Destination, null, action.Sha256, "conflict-relocated", true);
                nextPaths.Add(action.Destination);
                changes.Add(new(action.Destination, currentDestination, action.Sha256));
            }
            // When the package ships a file at the source path, the package loop in Apply writes
            // that entry, so the path is not disabled here.
            if (!Provider.Catalog.Files.Any(f => f.Path.Equals(action.Path, StringComparison.OrdinalIgnoreCase)))
            {
                entries[action.Path] = new(action.Path, before, null, "conflict-disabled", true);
                nextPaths.Add(action.Path); changes.Add(new(action.Path, currentSource, null));
            }
        }
    }

    /// <summary>
    /// Every relative path from catalogs, receipts and journals goes through SafePath.Under, so it
    /// stays under the given root.
    /// </summary>
    private static string Safe(string root, string relative) => SafePath.Under(root, relative);
    /// <summary>
    /// A missing file hashes to null, which lets "absent" be compared like any other state.
    /// </summary>
    private static string? HashOrNull(string path) => File.Exists(path) ? GameScanner.Hash(path) : null;
    /// <summary>
    /// Hex hashes are compared case-insensitively, and null equals null.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Schema 2 keeps originals under "originals/", while schema 1 keeps them directly in the
    /// marker directory. For example "bin/x.dll" maps to "&lt;backup&gt;/originals/bin/x.dll" for
    /// schema 2.
    /// </summary>
    private static string Original(string backup, Receipt receipt, string path) => Safe(backup, (receipt.SchemaVersion >= 2 ? "originals/" : "") + path);
    /// <summary>
    /// Asset pack catalogs read the receipt scoped to their PatchId, and the base patch reads the
    /// unscoped one.
    /// </summary>
    public Receipt? GetReceipt(string folder) => ReadReceipt(folder, Provider.Catalog.AssetPack is null ? null : Provider.Catalog.PatchId);
    /// <summary>
    /// The returned manager uses the catalog stored in the receipt. Its provider throws on Open, so
    /// it suits only operations that never read package bytes, such as ValidateCurrent.
    /// </summary>
    public static FixManager ForInstalled(Receipt receipt, AppLog log, ManagedInstallIndex? installIndex = null)
    {
        ValidateReceipt(receipt.Folder, receipt);
        return new(new InstalledMetadata(receipt.InstalledCatalog ?? throw new UserFacingException("SettingsSchemaUnavailable")), log, installIndex: installIndex);
    }
    /// <summary>
    /// The receipt file takes precedence. When journal.json is present, an operation never finished
    /// cleaning up, and the journal's Next or else Previous stands in for a missing receipt.
    /// Whichever receipt is chosen is then wrapped by ReceiptRecovery.WithRecovery. Without a
    /// journal the receipt is returned unchanged, or null.
    /// </summary>
    public static Receipt? ReadReceipt(string folder, string? assetPackId = null)
    {
        string dir = Safe(folder, MarkerFor(assetPackId));
        string receiptPath = Safe(dir, "receipt.json");
        var receipt = File.Exists(receiptPath) ? ReadLocalDocument<Receipt>(receiptPath) : null;
        if (receipt is not null)
        {
            ValidateReceipt(folder, receipt);
            ValidateScope(receipt, assetPackId);
        }
        string journalPath = Safe(dir, "journal.json");
        if (!File.Exists(journalPath)) return receipt;
        var journal = ReadLocalDocument<Journal>(journalPath);
        ValidateJournal(folder, journal);
        if (journal.Next is not null) ValidateScope(journal.Next, assetPackId);
        if (journal.Previous is not null) ValidateScope(journal.Previous, assetPackId);
        var effective = receipt ?? journal.Next ?? journal.Previous;
        return effective is null ? null : ReceiptRecovery.WithRecovery(effective);
    }
    /// <summary>
    /// A base receipt must carry no asset pack catalog. An asset pack receipt must name the
    /// requested PatchId and carry one. This keeps one scope from reading another scope's receipt.
    /// </summary>
    private static void ValidateScope(Receipt receipt, string? assetPackId)
    {
        bool match = assetPackId is null
            ? receipt.InstalledCatalog?.AssetPack is null
            : receipt.PatchId == assetPackId && receipt.InstalledCatalog?.AssetPack is not null;
        if (!match) throw new UserFacingException("ErrorWrongReceipt");
    }
    /// <summary>
    /// At most 20 asset pack marker directories are accepted. Take(21) detects a 21st without
    /// enumerating further.
    /// </summary>
    public static Receipt[] AssetPackReceipts(string folder)
    {
        SafePath.NoLinks(folder);
        var dirs = Directory.EnumerateDirectories(folder, ".dalrivel-assets-*").Take(21).ToArray();
        if (dirs.Length > 20) throw new UserFacingException("ErrorWrongReceipt");
        // [17..] strips the 17-character ".dalrivel-assets-" prefix to recover the id, which
        // ReadReceipt then validates through MarkerFor. A marker directory without a readable
        // receipt is refused.
        return dirs.Select(path => ReadReceipt(folder, Path.GetFileName(path)[17..]) ?? throw new UserFacingException("ErrorExistingBackup")).ToArray();
    }
    /// <summary>
    /// Asset pack catalogs may carry only plain files, not LAA, patches, replacements, conflicts,
    /// settings or edition-hashed paths. Other owners are every other asset pack receipt, plus the
    /// base patch receipt for an asset pack install. Every owner must be Installed, and none may
    /// hold a path this install touches.
    /// </summary>
    private void CheckOtherOwners(string folder)
    {
        var catalog = Provider.Catalog; if (catalog.AssetPack is not null) { catalog.AssetPack.Validate(catalog.Files.Select(f => new ManifestFile(f.Path, 0, f.Sha256, f.Kind))); if (catalog.LAA || catalog.InlinePatches is { Length: > 0 } || catalog.OriginalFileReplacements is { Length: > 0 } || catalog.ConflictProfiles is { Length: > 0 } || catalog.Conflicts is { Length: > 0 } || catalog.Settings?.Files.Length > 0 || catalog.Settings?.Controls.Length > 0 || catalog.Files.Any(f => catalog.Editions.Any(e => e.Hashes.ContainsKey(f.Path)))) throw new InvalidDataException("Invalid asset pack actions"); }
        var receipts = AssetPackReceipts(folder).Where(r => catalog.AssetPack is null || r.PatchId != catalog.PatchId).ToList();
        if (catalog.AssetPack is not null) {
            var baseReceipt = ReadReceipt(folder);
            var state = AssetPackPrerequisite.Assess(new GameInstall(folder, "", "", "", "verified", "", catalog.Id, null, false, null, catalog.Candidate), baseReceipt, _assetPrerequisitePatchIds);
            // Any prerequisite state other than Ready stops the install. Only InstallPatch gets
            // its own message.
            if (state != AssetPackPrerequisiteState.Ready) { Log.Write(LogLevel.Info, $"assets.prerequisite_refused operationId={Guid.NewGuid():N} state={state} recovery=review-required-patch"); throw new UserFacingException(state == AssetPackPrerequisiteState.InstallPatch ? "AssetPackPatchRequired" : "StateUnknown"); }
            // The base patch's files and backups must still match its receipt before an asset pack
            // is layered on top.
            ForInstalled(baseReceipt!, Log, null).ValidateCurrent(folder, Safe(folder, MarkerFor(null)), baseReceipt!);
            receipts.Add(baseReceipt!);
        }
        // Collects every path this install may write, delete or relocate, including conflict
        // sources and destinations.
        string[] occupied = [.. catalog.Files.Select(f => f.Path), .. catalog.InlinePatches?.Select(p => p.Path) ?? [], .. catalog.Conflicts ?? [], .. catalog.ConflictProfiles?.SelectMany(p => p.Actions).SelectMany(a => a.Destination is null ? [a.Path] : new[] { a.Path, a.Destination }) ?? []];
        foreach (var receipt in receipts)
        {
            if (receipt.State != "Installed") throw new UserFacingException("StateUnknown");
            // A path counts as overlapping when it is equal, or when one is a directory prefix of
            // the other. For example, occupied "data/a" and owned "data/a/b.txt" are refused.
            foreach (var owned in receipt.Files) if (occupied.Any(p => p.Equals(owned.Path, StringComparison.OrdinalIgnoreCase) || p.StartsWith(owned.Path + "/", StringComparison.OrdinalIgnoreCase) || owned.Path.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase))) throw new UserFacingException("ErrorOccupied", owned.Path);
        }
    }
    /// <summary>
    /// Receipts and journals larger than 32 MiB (33554432 bytes) are refused before parsing.
    /// </summary>
    private static T ReadLocalDocument<T>(string path) => new FileInfo(path).Length > 33554432 ? throw new UserFacingException("ErrorWrongReceipt") : JsonStore.Read<T>(path);
    /// <summary>
    /// Receipt rules: schema 1 or 2, and a folder equal to this folder's full path ignoring case.
    /// Release ids and sequence must be valid when a ReleaseId is set. Between 1 and 64 ".exe"
    /// paths are allowed, each under the folder. A stored catalog must match the receipt.
    /// </summary>
    private static void ValidateReceipt(string folder, Receipt receipt)
    {
        if (receipt.SchemaVersion is < 1 or > 2 || !Path.GetFullPath(folder).Equals(receipt.Folder, StringComparison.OrdinalIgnoreCase)) throw new UserFacingException("ErrorWrongReceipt");
        if (receipt.ReleaseId is not null && (!ReleaseDocuments.Id(receipt.ReleaseId) || !ReleaseDocuments.Id(receipt.PatchId) || receipt.ReleaseSequence is not { } sequence || !ReleaseDocuments.Sequence(sequence))) throw new UserFacingException("ErrorWrongReceipt");
        if (receipt.GameExecutables is not null) { if (receipt.GameExecutables.Length is < 1 or > 64) throw new UserFacingException("ErrorWrongReceipt"); foreach (string executable in receipt.GameExecutables) { if (executable is null || !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new UserFacingException("ErrorWrongReceipt"); Safe(folder, executable); } }
        if (receipt.InstalledCatalog is not null && !receipt.InstalledCatalog.Matches(receipt)) throw new UserFacingException("ErrorWrongReceipt");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in receipt.Files)
        {
            Safe(folder, entry.Path);
            // Receipt paths must be unique, ignoring case, and must never reach into a ".dalrivel"
            // directory, so a restore cannot overwrite backups or journals.
            if (!paths.Add(entry.Path) || entry.Path.Split('/', '\\').Any(p => p.StartsWith(".dalrivel", StringComparison.OrdinalIgnoreCase))) throw new UserFacingException("ErrorUnsafePath");
        }
    }
    private static void ValidateJournal(string folder, Journal journal)
    {
        // The Id must be a 32-digit GUID in "N" form. The journal needs 1 to 20000 changes and at
        // least one of Previous or Next.
        if (!Guid.TryParseExact(journal.Id, "N", out _) || journal.State is not ("Preparing" or "Applying" or "Committed") || journal.Operation is not ("Install" or "Update" or "Remove" or "Settings") || journal.Changes is not { Count: > 0 and <= 20000 } || journal.Previous is null && journal.Next is null) throw new UserFacingException("ErrorWrongReceipt");
        if (journal.Previous is not null) ValidateReceipt(folder, journal.Previous);
        if (journal.Next is not null) ValidateReceipt(folder, journal.Next);
        // Changes may only touch paths that one of the two receipts owns, each path at most once.
        var owned = (journal.Previous?.Files ?? []).Concat(journal.Next?.Files ?? []).Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var change in journal.Changes)
        {
            if (change is null || !owned.Contains(change.Path) || !seen.Add(change.Path)) throw new UserFacingException("ErrorWrongReceipt");
            foreach (string? hash in new[] { change.OldHash, change.NewHash })
                if (hash is not null && (hash.Length != 64 || !hash.All(char.IsAsciiHexDigit))) throw new UserFacingException("ErrorWrongReceipt");
        }
    }
    /// <summary>
    /// The mutex name comes from a SHA-256 of the uppercased full path, so case variants of one
    /// folder share a lock, and it lives in the session-local namespace. WaitOne(0) never waits: a
    /// busy lock fails at once with WaitOperation. An abandoned mutex counts as acquired.
    /// </summary>
    private IDisposable Lock(string folder)
    {
        string name = "Local\\DALRIVEL.Patch." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(folder).ToUpperInvariant())));
        var mutex = new Mutex(false, name);
        bool owned;
        try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
        if (!owned) { mutex.Dispose(); throw new UserFacingException("WaitOperation"); }
        return new HeldMutex(mutex);
    }
    /// <summary>
    /// A Mutex must be released on the thread that acquired it, so each lock should be disposed on
    /// the thread that took it.
    /// </summary>
    private sealed class HeldMutex(Mutex mutex) : IDisposable { public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); } }
    /// <summary>
    /// Executables from the old receipt are checked as well as the current catalog's.
    /// </summary>
    private void RequireClosed(string folder, IEnumerable<string>? retainedExecutables = null) => GameProcessGuard.RequireClosed(folder, Provider.Catalog, retainedExecutables);

    /// <summary>
    /// Only folders without a receipt are inspected. Found lists the package's immutable DLLs
    /// already present with the package hash. The third value is true only when every immutable
    /// package file matches. For example, 2 of 3 immutable files matching gives a partial manual
    /// install.
    /// </summary>
    public ManualInstallation? InspectManualInstallation(string folder)
    {
        if (GetReceipt(folder) is not null) return null;
        string[] found = [.. Provider.Catalog.Files.Where(f => f.Kind == "immutable" && Path.GetExtension(f.Path).Equals(".dll", StringComparison.OrdinalIgnoreCase)).Where(f => Same(HashOrNull(Safe(folder, f.Path)), f.Sha256)).Select(f => f.Path)];
        return found.Length == 0 ? null : new(Provider.Catalog.PackageVersion, found, Provider.Catalog.Files.Where(f => f.Kind == "immutable").All(f => Same(HashOrNull(Safe(folder, f.Path)), f.Sha256)), null);
    }

    public void Install(string folder, ReleaseDescriptor? manualBaseline = null, ConflictPlan? reviewedConflicts = null) => Apply(folder, false, manualBaseline, reviewedConflicts);
    public void Update(string folder, ConflictPlan? reviewedConflicts = null) => Apply(folder, true, null, reviewedConflicts);
    /// <summary>
    /// Validates the folder and catalog, re-plans conflicts against the reviewed fingerprint, and
    /// stages the new files and journal. It then snapshots every target before Commit touches the
    /// game. Until the Preparing journal is written, a failure removes the staging. After that, the
    /// journal is left for recovery.
    /// </summary>
    private void Apply(string folder, bool update, ReleaseDescriptor? manualBaseline = null, ConflictPlan? reviewedConflicts = null)
    {
        using var _ = Lock(folder);
        var oldReceipt = GetReceipt(folder);
        // The old receipt's executables stay in the closed check, so a renamed executable from an
        // earlier release is still covered.
        RequireClosed(folder, oldReceipt?.GameExecutables); CheckOtherOwners(folder);
        if (Provider.Catalog.ReleaseId is not null && (!ReleaseDocuments.Id(Provider.Catalog.ReleaseId) || !ReleaseDocuments.Id(Provider.Catalog.PatchId) || Provider.Catalog.ReleaseSequence is not { } sequence || !ReleaseDocuments.Sequence(sequence))) throw new InvalidDataException("Invalid package release identity");
        var install = GameScanner.Inspect(folder, Provider.Catalog);
        if (!install.Supported) throw new UserFacingException("ErrorUnsupported");
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Adoption of a manually installed release is allowed only for a fresh install. The
        // descriptor must be a "patch" for the same game and patch id, and every one of its
        // immutable files must be shipped as immutable and match on disk.
        if (manualBaseline is not null)
        {
            ReleaseDocuments.Validate(manualBaseline);
            if (oldReceipt is not null || update || manualBaseline.Kind != "patch" || manualBaseline.GameId != Provider.Catalog.Id || manualBaseline.ProductId != Provider.Catalog.PatchId) throw new UserFacingException("ErrorWrongReceipt");
            // For example, offered sequence 5 accepts a baseline with sequence 4. It also accepts
            // sequence 5 with the same release id. It refuses sequence 6, or sequence 5 with a
            // different release id.
            if (Provider.Catalog.ReleaseSequence is not { } offered || manualBaseline.ReleaseSequence > offered || (manualBaseline.ReleaseSequence == offered && manualBaseline.ReleaseId != Provider.Catalog.ReleaseId)) throw new InvalidDataException("Adoption cannot downgrade or replace an immutable release identity");
            foreach (var file in manualBaseline.Files.Where(f => f.Kind == "immutable"))
            {
                if (!Provider.Catalog.Files.Any(f => f.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase) && f.Kind == "immutable")) throw new UserFacingException("ManualLayoutUnsupported", file.Path);
                if (!Same(HashOrNull(Safe(folder, file.Path)), file.Sha256)) throw new UserFacingException("ErrorChangedDuring", file.Path);
                known.Add(file.Path, file.Sha256);
            }
            // A baseline without any DLL does not identify a manual install.
            if (!known.Keys.Any(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))) throw new UserFacingException("ErrorWrongReceipt");
        }
        if (oldReceipt is null && manualBaseline is null)
        {
            var manual = InspectManualInstallation(folder);
            // Some package files are present but not all of them, so the folder is neither clean
            // nor a complete manual install.
            if (manual?.Complete == false) throw new UserFacingException("PartialManualHint");
        }
        string backup = Safe(folder, Marker);
        if (update && (oldReceipt is null || oldReceipt.State != "Installed")) throw new UserFacingException("ErrorNoReceipt");
        if (!update && Directory.Exists(backup)) throw new UserFacingException("ErrorExistingBackup");
        // A different game id is accepted only when moving from a receipt without a ReleaseId to a
        // release-tracked catalog that lists the old id in LegacyGameIds.
        if (oldReceipt?.GameId is not null && oldReceipt.GameId != Provider.Catalog.Id && !(oldReceipt.ReleaseId is null && Provider.Catalog.ReleaseId is not null && Provider.Catalog.LegacyGameIds?.Contains(oldReceipt.GameId, StringComparer.Ordinal) == true)) throw new UserFacingException("ErrorWrongReceipt");
        // For example, an installed sequence 5 refuses an offered 4, and refuses an offered 5
        // whose release id differs.
        if (oldReceipt?.ReleaseId is not null && (Provider.Catalog.ReleaseId is null || oldReceipt.PatchId != Provider.Catalog.PatchId || Provider.Catalog.ReleaseSequence < oldReceipt.ReleaseSequence || (Provider.Catalog.ReleaseSequence == oldReceipt.ReleaseSequence && Provider.Catalog.ReleaseId != oldReceipt.ReleaseId))) throw new InvalidDataException("The offered release is older than or incompatible with the installed release");
        // The package must list between 1 and 10000 files.
        if (Provider.Catalog.Files is not { Count: > 0 and <= 10000 }) throw new InvalidDataException("Invalid package inventory size");
        OriginalDlls.Validate(Provider.Catalog);
        InlineBytePatches.Validate(Provider.Catalog);
        // LAA edits an executable that must be identified by build and must not also be a package
        // file.
        if (Provider.Catalog.LAA && (install.BuildId is null || Provider.Catalog.Files.Any(f => f.Path.Equals(Provider.Catalog.Candidate, StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException("LAA requires a fingerprinted executable outside the package payload");
        // Schema 1 receipts are refused when the catalog uses LAA or inline patches.
        if ((Provider.Catalog.LAA || Provider.Catalog.InlinePatches is { Length: > 0 }) && oldReceipt is not null && oldReceipt.SchemaVersion < 2) throw new InvalidDataException("LAA requires a version 2 managed receipt with original-byte backups");
        // Managed files and backups must match the receipt before anything else is planned.
        if (oldReceipt is not null) ValidateCurrent(folder, backup, oldReceipt);
        var conflicts = PlanConflicts(folder, oldReceipt, known);
        // Both sides are null when nothing needs review. A plan that appears, disappears or
        // differs after review produces a distinct error.
        if (conflicts?.Fingerprint != reviewedConflicts?.Fingerprint) throw new UserFacingException(reviewedConflicts is null ? "ConflictReviewRequired" : "ConflictReviewChanged");
        // These are the paths the reviewed plan allows to be overwritten despite existing content.
        var replacementPaths = (conflicts?.Profiles.SelectMany(p => p.Actions).Select(a => a.Path) ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        replacementPaths.UnionWith(conflicts?.OriginalFileReplacements?.Select(r => r.Path) ?? []);
        replacementPaths.UnionWith(conflicts?.ModDllReplacements?.Select(r => r.Path) ?? []);
        replacementPaths.UnionWith(conflicts?.InlinePatches?.Select(r => r.Path) ?? []);
        // Any other existing conflict path is refused unless the old receipt already manages it
        // actively.
        foreach (string conflict in (Provider.Catalog.Conflicts ?? []).Concat(Provider.Catalog.ConflictProfiles?.SelectMany(p => p.Actions).Select(a => a.Path) ?? []))
            if ((File.Exists(Safe(folder, conflict)) || Directory.Exists(Safe(folder, conflict))) && !replacementPaths.Contains(conflict) && (oldReceipt is null || !oldReceipt.Files.Any(f => f.Active && f.Path.Equals(conflict, StringComparison.OrdinalIgnoreCase))))
                throw new UserFacingException("ErrorConflict", conflict);
        // The registration is disposed when Apply returns or throws.
        using var installRegistration = _installIndex?.Begin(folder, Provider.Catalog);
        string operationId = Guid.NewGuid().ToString("N");
        if (conflicts?.ModDllReplacements is { Length: > 0 } observed) Log.Write(LogLevel.Info, $"patch.mod_dll_replacements operationId={operationId} releaseId={Provider.Catalog.ReleaseId} count={observed.Length} reviewed=true compatibility=unverified baseline=existing-files");
        if (conflicts?.OriginalFileReplacements is { Length: > 0 } replacements) Log.Write(LogLevel.Info, $"patch.original_dll_replacements operationId={operationId} releaseId={Provider.Catalog.ReleaseId} buildId={conflicts.BuildId} count={replacements.Length} reviewed=true");
        if (conflicts?.LargeAddressAwareExecutable is not null) Log.Write(LogLevel.Info, $"patch.laa operationId={operationId} releaseId={Provider.Catalog.ReleaseId} buildId={conflicts.BuildId} reviewed=true");
        if (conflicts?.InlinePatches is { Length: > 0 } patches) Log.Write(LogLevel.Info, $"patch.inline_bytes operationId={operationId} releaseId={Provider.Catalog.ReleaseId} buildId={conflicts.BuildId} count={patches.Length} reviewed=true");
        // The work directory sits inside the marker directory and is named by the operation id,
        // which lets recovery find it from the journal.
        string work = Safe(backup, "transaction-" + operationId);
        Directory.CreateDirectory(work);
        // Entries start as the old receipt's files, keyed ignoring case. nextPaths records each
        // path this operation writes, so writing a path twice is detected.
        var changes = new List<Change>(); var entries = oldReceipt?.Files.ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase) ?? new(StringComparer.OrdinalIgnoreCase); var nextPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The baseline is inherited, or set to "pre-existing-dalrivel" when adopting or when
        // package DLLs are already present, or otherwise "original-game". New receipts use schema
        // 2. The executable list merges the candidate, the companion processes and the old
        // executables without duplicates.
        string baseline = oldReceipt?.Baseline ?? (manualBaseline is not null || InspectManualInstallation(folder) is not null ? "pre-existing-dalrivel" : "original-game"); var next = new Receipt(Path.GetFullPath(folder), Provider.Catalog.PackageVersion, "Installed", new List<BackupEntry>(), oldReceipt?.SchemaVersion ?? 2, Provider.Catalog.Id, baseline, Provider.Catalog.ReleaseId, Provider.Catalog.ReleaseSequence, Provider.Catalog.PatchId, [.. new[] { Provider.Catalog.Candidate }.Concat(Provider.Catalog.CompanionProcesses ?? []).Concat(oldReceipt?.GameExecutables ?? []).Distinct(StringComparer.OrdinalIgnoreCase)], Provider.Catalog);
        bool operationStarted = false;
        try
        {
            long totalExpanded = 0;
            // The order matters. Conflict staging, then LAA, then inline patches claim their paths
            // in nextPaths first, so a package file at any of those paths fails its nextPaths.Add
            // below.
            StageConflicts(folder, backup, work, oldReceipt, conflicts, entries, nextPaths, changes);
            if (Provider.Catalog.LAA) StageLargeAddressAware(folder, backup, work, oldReceipt, install.BuildId!, entries, nextPaths, changes);
            StageInlinePatches(folder, backup, work, oldReceipt, install.BuildId!, entries, nextPaths, changes);
            foreach (var item in Provider.Catalog.Files)
            {
                // Only immutable files and configuration templates may be installed.
                if (!nextPaths.Add(item.Path) || (item.Kind != "immutable" && item.Kind != "configuration-template")) throw new UserFacingException("ErrorUnsafePath");
                // A reviewed mod DLL replacement must still have the exact bytes that were
                // reviewed.
                string destination = Safe(folder, item.Path); string? before = HashOrNull(destination); var replacement = conflicts?.ModDllReplacements?.SingleOrDefault(r => r.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase)); if (replacement is not null && !Same(before, replacement.BeforeHash)) throw new UserFacingException("ConflictReviewChanged");
                if (item.Path.Split('/', '\\').Any(p => p.StartsWith(".dalrivel", StringComparison.OrdinalIgnoreCase))) throw new UserFacingException("ErrorUnsafePath");
                // A managed path may not change kind. The one exception is a conflict-disabled
                // path that the reviewed plan now lets the package replace.
                entries.TryGetValue(item.Path, out var existing); if (existing is not null && existing.Kind != item.Kind && !(existing.Kind == "conflict-disabled" && replacementPaths.Contains(item.Path))) throw new UserFacingException("ErrorModified", item.Path, backup);
                // An unmanaged DLL on disk with foreign bytes blocks the install unless the
                // adoption baseline approves that hash or the plan reviewed it.
                if (existing is null && Path.GetExtension(item.Path).Equals(".dll", StringComparison.OrdinalIgnoreCase) && before is not null && !Same(before, item.Sha256) && (!known.TryGetValue(item.Path, out string? manual) || !Same(before, manual)) && !replacementPaths.Contains(item.Path)) throw new UserFacingException("ErrorOccupied", item.Path);
                string stage = Safe(work, "next/" + item.Path); Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
                // CreateNew fails if a staged file already exists at that path.
                using (var source = Provider.Open("package/" + item.Path)) using (var output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[64 * 1024]; int read;
                    // The running total covers all files in the operation, and its cap is 2 GiB
                    // (2147483648 bytes). For example, 3 files of 800 MiB stop during the third.
                    while ((read = source.Read(buffer)) > 0) { totalExpanded += read; if (totalExpanded > 2147483648L) throw new InvalidDataException("Package limit exceeded"); output.Write(buffer, 0, read); }
                    // Flush(true) forces the staged bytes to disk before the journal can point at
                    // them.
                    output.Flush(true);
                }
                // The hash is checked before any merge, so it covers the package bytes exactly as
                // shipped.
                if (!Same(GameScanner.Hash(stage), item.Sha256)) throw new UserFacingException("ErrorPackageHash", item.Path);
                // An existing configuration file keeps the user's values. IniMerge.AddMissing only
                // adds template entries that are missing, with both files capped at 2 MiB (2097152
                // bytes).
                if (item.Kind == "configuration-template" && before is not null)
                {
                    if (new FileInfo(destination).Length > 2097152 || new FileInfo(stage).Length > 2097152) throw new UserFacingException("ErrorIniAmbiguous");
                    string? encoding = Provider.Catalog.Settings?.Files.SingleOrDefault(f => f.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase))?.Encoding;
                    var merged = IniMerge.AddMissing(File.ReadAllBytes(destination), File.ReadAllBytes(stage), encoding);
                    using var output = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None); output.Write(merged); output.Flush(true);
                }
                // A managed path keeps its first original hash, even a null one. A new path
                // records the current disk hash, so a file that was absent before install is later
                // deleted rather than restored.
                string after = GameScanner.Hash(stage); entries[item.Path] = new(item.Path, existing?.BeforeHash ?? (existing is null ? before : null), after, item.Kind, true); changes.Add(new(item.Path, before, after));
            }
            // Managed files the new catalog no longer ships are restored from their originals, or
            // deleted when they had none, and their receipt entries are kept as inactive.
            foreach (var entry in entries.Values.Where(e => e.Active && !nextPaths.Contains(e.Path)).ToArray())
            {
                string original = Original(backup, oldReceipt!, entry.Path), staged = Safe(work, "next/" + entry.Path);
                if (entry.BeforeHash is not null) { Directory.CreateDirectory(Path.GetDirectoryName(staged)!); File.Copy(original, staged); }
                changes.Add(new(entry.Path, HashOrNull(Safe(folder, entry.Path)), entry.BeforeHash)); entries[entry.Path] = entry with { Active = false };
            }
            // The new receipt must pass the same checks a receipt read from disk would.
            next = next with { Files = [.. entries.Values] }; ValidateReceipt(folder, next);
            var journal = new Journal(update ? "Update" : "Install", operationId, "Preparing", oldReceipt, next, changes);
            // The Preparing journal is written before any game file changes, and operationStarted
            // marks that recovery is now required.
            JsonStore.Write(Safe(backup, "journal.json"), journal);
            operationStarted = true;
            // Snapshot every target before touching the game.
            foreach (var change in changes)
            {
                string path = Safe(folder, change.Path);
                // Every target must still have the hash planned for it. The copy under "before/"
                // is what recovery restores.
                if (!Same(HashOrNull(path), change.OldHash)) throw new UserFacingException("ErrorChangedDuring", change.Path);
                if (change.OldHash is not null) { string copy = Safe(work, "before/" + change.Path); Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.Copy(path, copy); if (!Same(GameScanner.Hash(copy), change.OldHash)) throw new UserFacingException("ErrorBackup", change.Path);
                    // Immutable originals are uninstall baselines. Never replace an existing one.
                    if (oldReceipt is null || oldReceipt.Files.All(e => !e.Path.Equals(change.Path, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The permanent original goes into the new receipt's layout. An original
                        // left from an earlier attempt is reused only if its hash matches.
                        string original = Original(backup, next, change.Path); Directory.CreateDirectory(Path.GetDirectoryName(original)!);
                        if (File.Exists(original) && !Same(GameScanner.Hash(original), change.OldHash)) throw new UserFacingException("ErrorBackup", change.Path);
                        if (!File.Exists(original)) File.Copy(copy, original);
                    }
                }
            }
            // Applying is written only after every snapshot exists, so recovery can rely on each
            // "before/" copy.
            journal = journal with { State = "Applying" }; JsonStore.Write(Safe(backup, "journal.json"), journal);
            Checkpoint?.Invoke("prepared"); Commit(folder, backup, work, journal, install.BuildId, install.Sha256); return;
        }
        catch (Exception ex)
        {
            // recoveryRequired in the log mirrors operationStarted.
            Log.Write(LogLevel.Error, $"patch.failed operationId={operationId} recoveryRequired={operationStarted} error={ex.GetType().Name}");
            if (!operationStarted)
            {
                // Only the staged paths this operation could have written are deleted. A fresh
                // install's marker directory is removed only when it is empty.
                SafePath.DeleteOwnedTree(work, [.. Provider.Catalog.Files.Select(f => "next/" + f.Path), .. changes.Select(c => "next/" + c.Path), .. conflicts?.Profiles.SelectMany(p => p.Actions).Where(a => a.Destination is not null).Select(a => "next/" + a.Destination!) ?? []]);
                if (oldReceipt is null && !Directory.EnumerateFileSystemEntries(backup).Any()) Directory.Delete(backup);
            }
            throw;
        }
    }
    /// <summary>
    /// Copies the build's original executable, sets the large-address-aware flag on the copy, and
    /// stages it. A path already managed must be an LAA entry whose original matches the edition
    /// hash. A partially written stage file is deleted on any error.
    /// </summary>
    private void StageLargeAddressAware(string folder, string backup, string work, Receipt? old, string buildId, Dictionary<string, BackupEntry> entries, HashSet<string> nextPaths, List<Change> changes)
    {
        string path = Provider.Catalog.Candidate;
        if (!Provider.Catalog.Editions.Single(e => e.BuildId == buildId).Hashes.TryGetValue(path, out string? expected) || !nextPaths.Add(path)) throw new InvalidDataException("LAA target is not a unique build executable");
        entries.TryGetValue(path, out BackupEntry? priorEntry); if (priorEntry is not null && (priorEntry.Kind != "large-address-aware" || !Same(priorEntry.BeforeHash, expected))) throw new UserFacingException("ErrorModified", path, backup);
        string? currentHash = HashOrNull(Safe(folder, path)); string source = priorEntry is null ? Safe(folder, path) : Original(backup, old!, path);
        if (!Same(HashOrNull(source), expected)) throw new UserFacingException("ErrorChangedDuring", path);
        string stage = Safe(work, "next/" + path); Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
        try { File.Copy(source, stage); LargeAddressAware.Set(stage); string afterHash = GameScanner.Hash(stage); entries[path] = new(path, expected, afterHash, "large-address-aware", true); changes.Add(new(path, currentHash, afterHash)); }
        catch { if (File.Exists(stage)) File.Delete(stage); throw; }
    }
    /// <summary>
    /// Stages each inline byte patch by copying the approved original and patching the copy. A path
    /// already managed as immutable may be patched only if the old catalog listed it as an original
    /// file replacement.
    /// </summary>
    private void StageInlinePatches(string folder, string backup, string work, Receipt? old, string buildId, Dictionary<string, BackupEntry> entries, HashSet<string> nextPaths, List<Change> changes)
    {
        var edition = Provider.Catalog.Editions.Single(e => e.BuildId == buildId);
        foreach (var rule in Provider.Catalog.InlinePatches ?? [])
        {
            if (!nextPaths.Add(rule.Path)) throw new InvalidDataException("Duplicate inline patch path");
            entries.TryGetValue(rule.Path, out var existing);
            if (existing is not null && (existing.Kind is not ("inline-byte-patch" or "immutable") || existing.Kind == "immutable" && (old is null || old.InstalledCatalog?.OriginalFileReplacements?.Any(r => r.Path.Equals(rule.Path, StringComparison.OrdinalIgnoreCase)) != true))) throw new UserFacingException("ErrorModified", rule.Path, backup);
            string? before = HashOrNull(Safe(folder, rule.Path));
            string approvedPath = existing is null ? Safe(folder, rule.Path) : Original(backup, old!, rule.Path);
            string? prior = HashOrNull(approvedPath);
            // Both the live file and the source of the original must exist. When the edition lists
            // the path, the original must carry the approved hash.
            if (before is null || prior is null || edition.Hashes.TryGetValue(rule.Path, out string? approved) && !Same(prior, approved)) throw new UserFacingException("ErrorChangedDuring", rule.Path);
            // The stored original must still carry the BeforeHash the receipt recorded for it.
            if (existing is not null && !Same(existing.BeforeHash, prior)) throw new UserFacingException("ErrorBackup", rule.Path);
            string stage = Safe(work, "next/" + rule.Path); Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
            try
            {
                File.Copy(approvedPath, stage);
                InlineBytePatches.Patch(stage, rule);
                string after = GameScanner.Hash(stage);
                entries[rule.Path] = new(rule.Path, prior, after, "inline-byte-patch", true);
                changes.Add(new(rule.Path, before, after));
            }
            catch { if (File.Exists(stage)) File.Delete(stage); throw; }
        }
    }
    /// <summary>
    /// Active files must carry their installed hash. A non-Installed receipt also accepts the
    /// original hash, since it may be partly rolled back. Templates only need to exist, because
    /// users may edit them. Inactive files must be at their original hash, and every stored
    /// original must match.
    /// </summary>
    private void ValidateCurrent(string folder, string backup, Receipt receipt)
    {
        foreach (var entry in receipt.Files)
        {
            string? hash = HashOrNull(Safe(folder, entry.Path));
            if (entry.Active && entry.Kind != "configuration-template" && !Same(hash, entry.InstalledHash) && (receipt.State == "Installed" || !Same(hash, entry.BeforeHash))) throw new UserFacingException("ErrorModified", entry.Path, backup);
            if (entry.Active && entry.Kind == "configuration-template" && hash is null) throw new UserFacingException("ErrorModified", entry.Path, backup);
            if (!entry.Active && !Same(hash, entry.BeforeHash)) throw new UserFacingException("ErrorModified", entry.Path, backup);
            if (entry.BeforeHash is not null && !Same(HashOrNull(Original(backup, receipt, entry.Path)), entry.BeforeHash)) throw new UserFacingException("ErrorBackup", entry.Path);
        }
    }
    /// <summary>
    /// Applies journal changes in order. Before each change it re-checks that the game is closed,
    /// that every original backup is intact, and that the folder is still a supported install under
    /// PendingCatalog. Afterwards it writes the receipt, marks the journal Committed and cleans up.
    /// </summary>
    private void Commit(string folder, string backup, string work, Journal journal, string? verifiedBuildId = null, string? verifiedExecutableHash = null)
    {
        // These are the paths whose legitimate hash changes while the transaction runs, so the
        // edition hashes must follow progress.
        var replacementPaths = (journal.Next?.InstalledCatalog?.OriginalFileReplacements ?? []).Concat(journal.Previous?.InstalledCatalog?.OriginalFileReplacements ?? []).Select(r => r.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The visible editions are the verified build, or those whose candidate hash matches the
        // verified executable, or all editions when neither is given. For tracked paths, changes
        // before "applied" report NewHash and the rest report OldHash. For example, with applied 2
        // a change at index 1 reports NewHash and one at index 3 reports OldHash. An untracked
        // change falls back to the previous receipt's installed hash.
        Catalog PendingCatalog(int applied)
        {
            var catalog = Provider.Catalog;
            var visible = catalog.Editions.Where(e => verifiedBuildId is not null ? e.BuildId == verifiedBuildId : verifiedExecutableHash is null || (e.Hashes.TryGetValue(catalog.Candidate, out string? candidate) && Same(candidate, verifiedExecutableHash))).Select(e => e with
            {
                Hashes = e.Hashes.ToDictionary(p => p.Key, p =>
                {
                    int changeIndex = journal.Changes.FindIndex(c => c.Path.Equals(p.Key, StringComparison.OrdinalIgnoreCase));
                    if (!replacementPaths.Contains(p.Key)) return p.Value;
                    if (changeIndex >= 0) return (changeIndex < applied ? journal.Changes[changeIndex].NewHash : journal.Changes[changeIndex].OldHash) ?? p.Value;
                    return (journal.Previous?.Files.SingleOrDefault(f => f.Active && f.Path.Equals(p.Key, StringComparison.OrdinalIgnoreCase))?.InstalledHash) ?? p.Value;
                }, StringComparer.OrdinalIgnoreCase)
            }).ToList();
            return catalog with { Editions = visible };
        }
        // PendingCatalog captures replacementPaths, so these LAA and inline patch paths added
        // before its first call are also tracked.
        foreach (var receipt in new[] { journal.Next, journal.Previous })
            foreach (var entry in (receipt?.Files ?? []).Where(f => f.Kind is "large-address-aware" or "inline-byte-patch"))
                replacementPaths.Add(entry.Path);
        for (int i = 0; i < journal.Changes.Count; i++)
        {
            var change = journal.Changes[i];
            RequireClosed(folder, (journal.Next ?? journal.Previous)?.GameExecutables);
            foreach (var entry in (journal.Next ?? journal.Previous)!.Files.Where(f => f.BeforeHash is not null))
                if (!Same(HashOrNull(Original(backup, journal.Next ?? journal.Previous!, entry.Path)), entry.BeforeHash)) throw new UserFacingException("ErrorBackup", entry.Path);
            // The folder must still be recognized with the first i changes applied.
            if (!GameScanner.Inspect(folder, PendingCatalog(i), Provider.Catalog.AssetPack is not null).Supported) throw new UserFacingException("ErrorUnsupported");
            string destination = Safe(folder, change.Path);
            if (!Same(HashOrNull(destination), change.OldHash)) throw new UserFacingException("ErrorChangedDuring", change.Path);
            if (!Same(change.OldHash, change.NewHash))
            {
                if (change.NewHash is null) File.Delete(destination);
                else { string source = Safe(work, "next/" + change.Path); if (!Same(HashOrNull(source), change.NewHash)) throw new UserFacingException("ErrorPackageHash", change.Path); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); string temp = Safe(work, "pending"); File.Copy(source, temp, true); File.Move(temp, destination, true); }
            }
            if (!Same(HashOrNull(destination), change.NewHash)) throw new UserFacingException("ErrorInstalledHash");
            Checkpoint?.Invoke("applied:" + i);
        }
        // The final check sees every change applied.
        if (!GameScanner.Inspect(folder, PendingCatalog(journal.Changes.Count), Provider.Catalog.AssetPack is not null).Supported) throw new UserFacingException("ErrorUnsupported");
        // A removal deletes the receipt, and every other operation writes the new one.
        if (journal.Next is not null) JsonStore.Write(Safe(backup, "receipt.json"), journal.Next); else File.Delete(Safe(backup, "receipt.json"));
        JsonStore.Write(Safe(backup, "journal.json"), journal with { State = "Committed" }); Finish(backup, work, journal); Log.Write(LogLevel.Info, "patch.complete operationId=" + journal.Id + " action=" + journal.Operation);
    }
    /// <summary>
    /// A removal also deletes its originals, receipt and journal. Other operations keep the
    /// originals and only drop the journal.
    /// </summary>
    private static void Finish(string backup, string work, Journal journal)
    {
        CleanWork(work, journal);
        if (journal.Next is null) CleanBackup(backup, journal.Previous); else File.Delete(Safe(backup, "journal.json"));
    }
    /// <summary>
    /// Only the "next/", "before/" and "pending" paths named by the journal are deleted.
    /// </summary>
    private static void CleanWork(string work, Journal journal) => SafePath.DeleteOwnedTree(work, journal.Changes.SelectMany(c => new[] { "next/" + c.Path, "before/" + c.Path }).Append("pending"));
    /// <summary>
    /// Deletes the receipt's original backups in their schema layout, plus the receipt and journal
    /// files and their ".tmp" companions.
    /// </summary>
    private static void CleanBackup(string backup, Receipt? receipt) => SafePath.DeleteOwnedTree(backup, (receipt?.Files ?? []).Where(f => f.BeforeHash is not null).Select(f => (receipt!.SchemaVersion >= 2 ? "originals/" : "") + f.Path).Concat(["receipt.json", "receipt.json.tmp", "journal.json", "journal.json.tmp"]));
    /// <summary>
    /// Restores every active file to its original, or deletes it when there was none. When a
    /// journal is present, the call instead rolls the interrupted operation back to its previous
    /// receipt and returns.
    /// </summary>
    public void Remove(string folder, bool preserveSettings = true)
    {
        using var _ = Lock(folder);
        var receipt = GetReceipt(folder);
        RequireClosed(folder, receipt?.GameExecutables);
        string backup = Safe(folder, Marker);
        if (File.Exists(Safe(backup, "journal.json"))) { RecoverLocked(folder, backup); _installIndex?.Forget(folder); return; }
        if (receipt is null) throw new UserFacingException("ErrorNoReceipt");
        // Managed files and backups must match the receipt before removal starts.
        ValidateCurrent(folder, backup, receipt);
        string operationId = Guid.NewGuid().ToString("N");
        string work = Safe(backup, "transaction-" + operationId); Directory.CreateDirectory(work);
        var changes = new List<Change>();
        foreach (var entry in receipt.Files.Where(e => e.Active))
        {
            string? current = HashOrNull(Safe(folder, entry.Path));
            changes.Add(new(entry.Path, current, entry.BeforeHash));
            if (current is not null)
            {
                string before = Safe(work, "before/" + entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(before)!);
                File.Copy(Safe(folder, entry.Path), before);
                if (preserveSettings && entry.Kind == "configuration-template")
                {
                    // With preserveSettings, the user's current configuration files are kept under
                    // ".dalrivel-settings-<operationId>" in the game folder.
                    string preserved = Safe(folder, ".dalrivel-settings-" + operationId + "/" + entry.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(preserved)!);
                    File.Copy(before, preserved);
                }
            }
            if (entry.BeforeHash is not null) { string after = Safe(work, "next/" + entry.Path); Directory.CreateDirectory(Path.GetDirectoryName(after)!); File.Copy(Original(backup, receipt, entry.Path), after); }
        }
        // The journal starts in Applying, because the "before/" and "next/" copies already exist
        // and its Next is null.
        var journal = new Journal("Remove", operationId, "Applying", receipt, null, changes); JsonStore.Write(Safe(backup, "journal.json"), journal);
        Checkpoint?.Invoke("prepared");
        for (int i = 0; i < changes.Count; i++)
        {
            // A game executable may be restarted after preparation. Require it to be closed
            // again before applying another backup or deleting a remaining managed file.
            RequireClosed(folder, receipt.GameExecutables);
            var change = changes[i];
            string destination = Safe(folder, change.Path);
            // Each path must still carry the hash recorded during preparation.
            if (!Same(HashOrNull(destination), change.OldHash)) throw new UserFacingException("ErrorChangedDuring", change.Path);
            if (change.NewHash is null) File.Delete(destination);
            else
            {
                string source = Safe(work, "next/" + change.Path);
                if (!Same(HashOrNull(source), change.NewHash)) throw new UserFacingException("ErrorBackup", change.Path);
                string staging = Safe(work, "pending");
                File.Copy(source, staging, true);
                // The staging copy is verified again before the move.
                if (!Same(HashOrNull(staging), change.NewHash)) throw new UserFacingException("ErrorBackup", change.Path);
                File.Move(staging, destination, true);
            }
            if (!Same(HashOrNull(destination), change.NewHash)) throw new UserFacingException("ErrorRestore");
            Checkpoint?.Invoke("applied:" + i);
        }
        JsonStore.Write(Safe(backup, "journal.json"), journal with { State = "Committed" }); Finish(backup, work, journal); Log.Write(LogLevel.Info, "patch.complete operationId=" + operationId + " action=Remove");
        _installIndex?.Forget(folder);
    }
    /// <summary>
    /// A Committed journal only needs cleanup. An Applying journal rolls each change back to
    /// OldHash. A Preparing journal changed no game file, so the prior receipt is simply restored.
    /// Afterwards the originals created only by Next are removed.
    /// </summary>
    private void RecoverLocked(string folder, string backup)
    {
        var journal = ReadLocalDocument<Journal>(Safe(backup, "journal.json"));
        ValidateJournal(folder, journal);
        string work = Safe(backup, "transaction-" + journal.Id);
        if (journal.State == "Committed") { Finish(backup, work, journal); return; }
        if (journal.State == "Applying")
        {
            // Each change is recoverable independently, so an interrupted external
            // recovery cannot turn the remaining changes into a permanent dead end.
            foreach (var change in journal.Changes)
            {
                string? current = HashOrNull(Safe(folder, change.Path));
                if (!Same(current, change.OldHash) && !Same(current, change.NewHash)) throw new UserFacingException("ErrorModified", change.Path, backup);
                // All before-images are checked up front, so a missing backup stops recovery
                // before any file is rolled back.
                if (change.OldHash is not null && !Same(HashOrNull(Safe(work, "before/" + change.Path)), change.OldHash)) throw new UserFacingException("ErrorBackup", change.Path);
            }
            for (int i = 0; i < journal.Changes.Count; i++)
            {
                var change = journal.Changes[i];
                // Executables from both receipts are checked, since either release's game may be
                // running.
                RequireClosed(folder, (journal.Previous?.GameExecutables ?? []).Concat(journal.Next?.GameExecutables ?? []));
                string destination = Safe(folder, change.Path);
                string? current = HashOrNull(destination);
                if (!Same(current, change.OldHash) && !Same(current, change.NewHash)) throw new UserFacingException("ErrorChangedDuring", change.Path);
                // Paths already at OldHash are left untouched.
                if (!Same(current, change.OldHash))
                {
                    if (change.OldHash is null) File.Delete(destination);
                    else
                    {
                        string staging = Safe(work, "pending");
                        File.Copy(Safe(work, "before/" + change.Path), staging, true);
                        File.Move(staging, destination, true);
                    }
                    if (!Same(HashOrNull(destination), change.OldHash)) throw new UserFacingException("ErrorRestore");
                }
            }
        }
        if (journal.Previous is not null) JsonStore.Write(Safe(backup, "receipt.json"), journal.Previous);
        // Do not delete this transaction's own after-images until the prior state is
        // durably restored. An interrupted settings restore must remain recoverable.
        CleanWork(work, journal);
        // Without a Previous receipt, the undone operation was a first install, so all of Next's
        // backups and metadata go.
        if (journal.Previous is null) CleanBackup(backup, journal.Next);
        else
        {
            // Only originals added by Next are deleted, for paths Previous never owned. Their
            // parent directories are pruned while empty, stopping at the marker directory. For
            // example, removing "originals/bin/x.dll" also deletes an empty "originals/bin" and
            // then an empty "originals".
            foreach (var entry in (journal.Next?.Files ?? []).Where(f => f.BeforeHash is not null && journal.Previous.Files.All(p => !p.Path.Equals(f.Path, StringComparison.OrdinalIgnoreCase))))
            {
                string file = Original(backup, journal.Next!, entry.Path);
                if (File.Exists(file) && !Same(HashOrNull(file), entry.BeforeHash)) throw new UserFacingException("ErrorBackup", entry.Path);
                if (File.Exists(file))
                {
                    File.Delete(file);
                    string? current = Path.GetDirectoryName(file);
                    while (current is not null && !current.Equals(backup, StringComparison.OrdinalIgnoreCase) && !Directory.EnumerateFileSystemEntries(current).Any())
                    {
                        Directory.Delete(current);
                        current = Path.GetDirectoryName(current);
                    }
                }
            }
            // The journal goes last, so an interrupted cleanup is retried on the next call.
            File.Delete(Safe(backup, "journal.json"));
        }
        Log.Write(LogLevel.Info, "patch.recovered operationId=" + journal.Id + " action=" + journal.Operation);
    }
    /// <summary>
    /// The receipt must be Installed and match this catalog. Each schema file must be an active
    /// configuration template of at most 1 MiB (1048576 bytes). The snapshot keeps the raw bytes,
    /// so ApplySettings can detect edits made after reading.
    /// </summary>
    public GameSettingsSnapshot ReadSettings(string folder)
    {
        var schema = SettingsSchema(); var receipt = GetReceipt(folder);
        if (receipt?.State != "Installed" || !Provider.Catalog.Matches(receipt)) throw new UserFacingException("SettingsVersionMismatch");
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, string?>();
        foreach (var file in schema.Files)
        {
            if (!receipt.Files.Any(f => f.Active && f.Kind == "configuration-template" && f.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase))) throw new UserFacingException("SettingsVersionMismatch");
            string path = Safe(folder, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length > 1048576) throw new UserFacingException("ErrorIniAmbiguous");
            files[file.Path] = File.ReadAllBytes(path);
            foreach (var control in schema.Controls.Where(c => c.Binding.File.Equals(file.Path, StringComparison.OrdinalIgnoreCase))) values[control.Id] = IniMerge.ReadValue(files[file.Path], control.Binding.Section, control.Binding.Key, file.Encoding);
        }
        return new(folder, schema.SchemaId, receipt.PackageVersion, files, values, receipt.ReleaseId);
    }
    /// <summary>
    /// Every settings file must be shipped as a configuration template.
    /// </summary>
    private ModSettingsSchema SettingsSchema() { var schema = Provider.Catalog.Settings ?? throw new UserFacingException("SettingsSchemaUnavailable"); schema.Validate(); foreach (var file in schema.Files) if (!Provider.Catalog.Files.Any(f => f.Kind == "configuration-template" && f.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase))) throw new UserFacingException("SettingsVersionMismatch"); return schema; }
    /// <summary>
    /// Validates the requested values and their conditions. It then rewrites only the files whose
    /// bytes change, starting from the snapshot bytes, and commits them as a "Settings" journal
    /// through Commit.
    /// </summary>
    public void ApplySettings(GameSettingsSnapshot snapshot, IReadOnlyDictionary<string, string> values)
    {
        string folder = snapshot.Folder; using var _ = Lock(folder); var receipt = GetReceipt(folder); RequireClosed(folder, receipt?.GameExecutables);
        // The snapshot must come from the same schema, package version and release as the
        // installed catalog.
        var schema = SettingsSchema(); if (snapshot.SchemaId != schema.SchemaId || snapshot.Version != Provider.Catalog.PackageVersion || snapshot.ReleaseId != Provider.Catalog.ReleaseId || receipt?.State != "Installed" || !Provider.Catalog.Matches(receipt)) throw new UserFacingException("SettingsVersionMismatch");
        if (!GameScanner.Inspect(folder, Provider.Catalog).Supported) throw new UserFacingException("ErrorUnsupported");
        var controls = schema.Controls.ToDictionary(c => c.Id); foreach (var value in values) { if (!controls.TryGetValue(value.Key, out var control) || !control.Allows(value.Value)) throw new UserFacingException("SettingsValueInvalid"); }
        // Each set control's VisibleWhen and EnabledWhen conditions must hold, using the requested
        // value first and the snapshot value otherwise. For example, B enabled when A is "on" with
        // snapshot A "off" blocks {B}, but allows {A:"on", B}.
        foreach (var value in values) foreach (var condition in new[] { controls[value.Key].VisibleWhen, controls[value.Key].EnabledWhen }.OfType<SettingCondition>()) { string? selected = values.TryGetValue(condition.ControlId, out string? explicitValue) ? explicitValue : snapshot.Values.GetValueOrDefault(condition.ControlId); if (selected != condition.Value) throw new UserFacingException("SettingsConditionBlocked"); }
        string backup = Safe(folder, Marker); ValidateCurrent(folder, backup, receipt);
        // Every schema file must still match its snapshot bytes.
        foreach (var file in schema.Files) { if (!snapshot.Files.TryGetValue(file.Path, out byte[]? snapshotBytes) || !Same(HashOrNull(Safe(folder, file.Path)), Digest(snapshotBytes))) throw new UserFacingException("ErrorChangedDuring", file.Path); }
        var replacements = new Dictionary<string, byte[]>();
        var changes = new List<Change>();
        foreach (var file in schema.Files)
        {
            var fileValues = values.Where(v => controls[v.Key].Binding.File.Equals(file.Path, StringComparison.OrdinalIgnoreCase)).ToDictionary(v => (controls[v.Key].Binding.Section, controls[v.Key].Binding.Key), v => v.Value);
            // Files without any requested value are skipped.
            if (fileValues.Count == 0) continue;
            if (!snapshot.Files.TryGetValue(file.Path, out byte[]? snapshotBytes) || !Same(HashOrNull(Safe(folder, file.Path)), Digest(snapshotBytes))) throw new UserFacingException("ErrorChangedDuring", file.Path);
            byte[] bytes = IniMerge.SetValues(snapshotBytes, fileValues, file.Encoding);
            // A file whose rewritten bytes equal the snapshot produces no change.
            if (!snapshotBytes.AsSpan().SequenceEqual(bytes)) { replacements[file.Path] = bytes; changes.Add(new(file.Path, Digest(snapshotBytes), Digest(bytes))); }
        }
        // Nothing changed, so no journal or work directory is created.
        if (changes.Count == 0) return;
        string operationId = Guid.NewGuid().ToString("N"); string work = Safe(backup, "transaction-" + operationId);
        // The new receipt records the rewritten files' installed hashes.
        var next = receipt with { Files = receipt.Files.Select(f => replacements.TryGetValue(f.Path, out byte[]? bytes) ? f with { InstalledHash = Digest(bytes) } : f).ToList() };
        // The Preparing journal exists before the work files are written. A failure from here on
        // is logged as requiring recovery.
        var journal = new Journal("Settings", operationId, "Preparing", receipt, next, changes); JsonStore.Write(Safe(backup, "journal.json"), journal);
        try
        {
            foreach (var change in changes)
            {
                string before = Safe(work, "before/" + change.Path), after = Safe(work, "next/" + change.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(before)!); Directory.CreateDirectory(Path.GetDirectoryName(after)!);
                File.WriteAllBytes(before, snapshot.Files[change.Path]); File.WriteAllBytes(after, replacements[change.Path]);
            }
            journal = journal with { State = "Applying" }; JsonStore.Write(Safe(backup, "journal.json"), journal);
            Checkpoint?.Invoke("prepared");
            Commit(folder, backup, work, journal);
            Log.Write(LogLevel.Info, $"settings.applied operationId={operationId} fields={string.Join(',', values.Keys.Order())} files={changes.Count}");
        }
        catch (Exception ex) { Log.Write(LogLevel.Error, "settings.failed operationId=" + operationId + " recoveryRequired=true error=" + ex.GetType().Name); throw; }
    }
    /// <summary>
    /// Produces uppercase hex, and comparisons go through Same, which ignores case.
    /// </summary>
    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Provides only catalog metadata. Any attempt to open package bytes throws.
    /// </summary>
    private sealed record InstalledMetadata(Catalog Catalog) : IPackageProvider { public Stream Open(string relativePath) => throw new InvalidOperationException("Installed metadata does not provide installation bytes"); }
}
