/*
 * Keeps a content-addressed library of game packages on disk and reads licence notices back out of
 * it. Each package lives in a folder named by a 64-character lowercase SHA-256 key of its catalog,
 * with a package.json index beside the package/ files. StoreAsync copies a provider's files into a
 * uniquely named staging folder, checks every file hash, writes the index and then moves the whole
 * folder into place, so the key folder appears only once it is complete. Store and removal of one
 * key both hold that key's .lock file exclusively. PackageNotices lists the stored packages for
 * one game and collects their notice texts within fixed size limits.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

public sealed record TransferProgress(long Completed, long Total, string Stage);

public sealed class PackageLibrary
{
    private readonly AppLog log;
    public PackageLibrary(string root, AppLog log) { this.log = log; Root = Path.GetFullPath(root); }
    public string Root { get; }
    /// <summary>
    /// Catalogs without ReleaseId hash the id, version, settings and the path:hash:kind of each
    /// file, sorted by path, so the order of Files does not matter. Catalogs with ReleaseId hash
    /// their whole JSON form with Title and every edition Name blanked, so renaming those keeps the
    /// key. Both forms give 64 lowercase hex characters, which List relies on.
    /// </summary>
    public static string Key(Catalog catalog) =>
        catalog.ReleaseId is null
            ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(catalog.Id + "\n" + catalog.PackageVersion + "\n" + string.Join('\n', catalog.Files.OrderBy(f => f.Path, StringComparer.Ordinal).Select(f => f.Path + ":" + f.Sha256 + ":" + f.Kind)) + (catalog.Settings is null ? "" : "\n" + JsonSerializer.Serialize(catalog.Settings, PatchImportManifest.Json))))).ToLowerInvariant()
            : Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(catalog with {
                Title = "",
                Editions = catalog.Editions.Select(e => e with { Name = "" }).ToList()
            }, PatchImportManifest.Json)));

    public IReadOnlyList<StoredPackage> List()
    {
        if (!Directory.Exists(Root)) return [];
        SafePath.NoLinks(Root);
        var items = new List<StoredPackage>();
        foreach (var folder in Directory.EnumerateDirectories(Root))
        {
            var name = Path.GetFileName(folder);
            // Only folders whose name has the key's length can be packages; this skips the
            // .dalrivel-stage- folders, for example.
            if (name.Length != 64) continue;
            try
            {
                var entry = JsonStore.Read<StoredPackage>(SafePath.Under(folder, "package.json"));
                // The entry must match both its own recomputed key and its folder name, so a
                // renamed folder or an edited catalog is left out.
                if (entry.Key == Key(entry.Catalog) && entry.Key == name) items.Add(entry);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                log.Write(LogLevel.Error, "package.index_invalid error=" + ex.GetType().Name);
            }
        }
        // Newest first; PackageNotices.Read relies on this order to pick one entry per product.
        return items.OrderByDescending(e => e.AddedAt).ToArray();
    }

    public async Task<IPackageProvider> StoreAsync(IPackageProvider source, CancellationToken ct, IProgress<TransferProgress>? progress = null, CachedArtifact? archive = null)
    {
        var key = Key(source.Catalog);
        var destination = SafePath.Under(Root, key);
        Directory.CreateDirectory(Root);
        // The exclusive handle is held until the method returns, so Remove cannot delete this key
        // while it is being checked or staged.
        await using var operationLock = new FileStream(SafePath.Under(Root, key + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (File.Exists(SafePath.Under(destination, "package.json")))
        {
            var cached = Open(source.Catalog);
            // An existing folder is still re-hashed file by file before use, on the thread pool
            // because Verify is synchronous.
            await Task.Run(() => Verify(cached), ct);
            if (archive is not null)
            {
                var indexPath = SafePath.Under(destination, "package.json");
                var cachedEntry = JsonStore.Read<StoredPackage>(indexPath);
                if (cachedEntry.Key != key || Key(cachedEntry.Catalog) != key) throw new InvalidDataException("Package inventory changed");
                if (cachedEntry.Archive is not null && cachedEntry.Archive != archive) throw new InvalidDataException("Package archive identity changed");
                // A recorded archive must match exactly; one is written into the index only when
                // none is recorded yet.
                if (cachedEntry.Archive is null) JsonStore.Write(indexPath, cachedEntry with { Archive = archive });
            }
            return cached;
        }
        var stage = SafePath.Under(Root, ".dalrivel-stage-" + Guid.NewGuid().ToString("N"));
        var operationId = Guid.NewGuid().ToString("N");
        long total = 0;
        Directory.CreateDirectory(stage);
        try
        {
            // stage.json is the staging folder's first file and is deleted before the move, so a
            // folder that still holds it was never finished.
            JsonStore.Write(SafePath.Under(stage, "stage.json"), source.Catalog);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in source.Catalog.Files)
            {
                ct.ThrowIfCancellationRequested();
                // The check ignores case, so "a.dat" and "A.DAT" are rejected together.
                if (!names.Add(file.Path)) throw new InvalidDataException("Duplicate package path");
                var output = SafePath.Under(stage, "package/" + file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                await using var input = source.Open("package/" + file.Path);
                await using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                {
                    var buffer = new byte[65536];
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        total += read;
                        // The limit of 2147483648 bytes counts the running total across all files,
                        // not each file alone.
                        if (total > 2147483648) throw new InvalidDataException("Package exceeds library limit");
                        await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                        // Total is reported as 0 because the full size is not known until the copy
                        // ends.
                        progress?.Report(new TransferProgress(total, 0, "Downloading"));
                    }
                    await stream.FlushAsync(ct);
                    // The data is forced to disk before hashing and before the folder move, so a
                    // moved package does not rest on unflushed writes.
                    stream.Flush(flushToDisk: true);
                }
                if (!GameScanner.Hash(output).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new UserFacingException("ErrorPackageHash", file.Path);
            }
            JsonStore.Write(Path.Combine(stage, "package.json"), new StoredPackage(key, source.Catalog, DateTimeOffset.UtcNow, total, archive));
            File.Delete(SafePath.Under(stage, "stage.json"));
            // An existing destination is never overwritten; a leftover folder without package.json
            // stops the store with an error.
            if (Directory.Exists(destination)) throw new IOException("Incomplete package exists; preserve it for inspection");
            Directory.Move(stage, destination); log.Write(LogLevel.Info, $"package.ready operationId={operationId} gameId={source.Catalog.Id} bytes={total}");
            return Open(source.Catalog);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, with the operation id that also appears on the
            // ready line.
            log.Write(LogLevel.Error, "package.failed operationId=" + operationId + " error=" + ex.GetType().Name);
            throw;
        }
        finally
        {
            // The cleanup gets the exact names the stage may hold, the package files plus both
            // JSON files and their .tmp siblings. After a successful move the stage path no longer
            // exists.
            SafePath.DeleteOwnedTree(stage,
                source.Catalog.Files.Select(f => "package/" + f.Path)
                    .Concat(["stage.json", "stage.json.tmp", "package.json", "package.json.tmp"]));
        }
    }

    /// <summary>
    /// The key is recomputed from the catalog given, so a catalog that differs in any hashed field
    /// points at another folder.
    /// </summary>
    public IPackageProvider Open(Catalog catalog) => new DiskProvider(catalog, SafePath.Under(Root, Key(catalog)));

    public void ValidateRemoval(StoredPackage entry)
    {
        if (entry.Key != Key(entry.Catalog)) throw new InvalidDataException("Package identity mismatch");
        var destination = SafePath.Under(Root, entry.Key);
        var index = JsonStore.Read<StoredPackage>(SafePath.Under(destination, "package.json"));
        if (index.Key != entry.Key || Key(index.Catalog) != entry.Key) throw new InvalidDataException("Package inventory changed");
        // Besides the index checks, the folder is inspected against the expected file names alone:
        // the package files and package.json.
        SafePath.InspectOwnedTree(destination, entry.Catalog.Files.Select(f => "package/" + f.Path).Append("package.json"));
    }

    public void Remove(StoredPackage entry)
    {
        if (entry.Key != Key(entry.Catalog)) throw new InvalidDataException("Package identity mismatch");
        var destination = SafePath.Under(Root, entry.Key);
        using var operationLock = new FileStream(SafePath.Under(Root, entry.Key + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The index is read again after validation while the lock is held, so a change between
        // ValidateRemoval and the delete is still caught.
        ValidateRemoval(entry);
        var current = JsonStore.Read<StoredPackage>(SafePath.Under(destination, "package.json"));
        if (current.Key != entry.Key) throw new InvalidDataException("Package index changed");
        if (Key(current.Catalog) != entry.Key) throw new InvalidDataException("Package inventory changed");
        SafePath.DeleteOwnedTree(destination, entry.Catalog.Files.Select(f => "package/" + f.Path).Append("package.json"));
    }

    public static void Verify(IPackageProvider provider)
    {
        foreach (var file in provider.Catalog.Files)
        {
            using var input = provider.Open("package/" + file.Path);
            // ToHexString gives uppercase while catalogs may hold either case, hence the
            // comparison that ignores case.
            if (!Convert.ToHexString(SHA256.HashData(input)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UserFacingException("ErrorPackageHash", file.Path);
        }
    }

    private sealed record DiskProvider(Catalog Catalog, string Folder) : IPackageProvider
    {
        public Stream Open(string path) => File.OpenRead(SafePath.Under(Folder, path));
    }
}

public sealed record PackageNotice(string ProductId, string Version, string Path, string Text);

public static class PackageNotices
{
    /// <summary>
    /// 1 MiB per notice; the 4 MiB total below covers all notices returned by one Read call.
    /// </summary>
    public const int MaximumDocumentBytes = 1024 * 1024;
    private const int MaximumTotalBytes = 4 * 1024 * 1024;

    public static bool IsNotice(PackageFile file)
    {
        // Only immutable files count. Paths are compared with forward slashes, so "notices\a.txt"
        // matches too.
        if (file.Kind != "immutable") return false;
        var path = file.Path.Replace('\\', '/');
        if (path.StartsWith("DALRIVEL/notices/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("notices/", StringComparison.OrdinalIgnoreCase))
            return true;
        // Outside the notices folders only top-level files count, and the extension is ignored:
        // "LICENSE.md" matches, "docs/LICENSE.txt" does not.
        if (path.Contains('/')) return false;
        var name = global::System.IO.Path.GetFileNameWithoutExtension(path);
        return name.Equals("LICENSE", StringComparison.OrdinalIgnoreCase)
            || name.Equals("LICENCE", StringComparison.OrdinalIgnoreCase)
            || name.Equals("COPYING", StringComparison.OrdinalIgnoreCase)
            || name.Equals("NOTICE", StringComparison.OrdinalIgnoreCase)
            || name.Equals("THIRD-PARTY-NOTICES", StringComparison.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<PackageNotice> Read(PackageLibrary library, string gameId, AppLog log, CancellationToken ct = default)
    {
        var operationId = Guid.NewGuid().ToString("N");
        var result = new List<PackageNotice>();
        var documents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var total = 0;
        // List is newest first, so for each product id and Candidate value only the most recently
        // added package is read.
        foreach (var entry in library.List()
            .Where(p => p.Catalog.Id == gameId)
            .GroupBy(p => (p.Catalog.PatchId ?? p.Catalog.Id, p.Catalog.Candidate))
            .Select(g => g.First()))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var provider = library.Open(entry.Catalog);
                // Notices are held here and added to the result only after every notice file of
                // the package has passed, so one bad file drops that package's notices but keeps
                // those from earlier packages.
                var staged = new List<(PackageNotice Notice, string Identity, int Bytes)>();
                foreach (var file in entry.Catalog.Files.Where(IsNotice))
                {
                    ct.ThrowIfCancellationRequested();
                    if (staged.Count >= 128) throw new InvalidDataException("Notice count exceeds limit");
                    using var input = provider.Open("package/" + file.Path);
                    using var buffer = new MemoryStream();
                    var chunk = new byte[16 * 1024];
                    int read;
                    while ((read = input.Read(chunk)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        // The total check adds the bytes already accepted, the bytes staged for
                        // this package and this document so far.
                        if (buffer.Length + read > MaximumDocumentBytes || total + staged.Sum(p => p.Bytes) + buffer.Length + read > MaximumTotalBytes)
                            throw new InvalidDataException("Notice text exceeds limit");
                        buffer.Write(chunk, 0, read);
                    }
                    var bytes = buffer.ToArray();
                    if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new UserFacingException("ErrorPackageHash", file.Path);
                    // The decoder throws on invalid UTF-8 and honours a byte-order mark; texts
                    // with NUL characters are rejected next and blank texts are skipped.
                    using var decoder = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true);
                    var text = decoder.ReadToEnd();
                    if (text.Contains('\0')) throw new InvalidDataException("Notice is not plain text");
                    if (!string.IsNullOrWhiteSpace(text))
                        staged.Add((new PackageNotice(entry.Catalog.PatchId ?? entry.Catalog.Id, entry.Catalog.PackageVersion, file.Path, text), file.Path + "\n" + file.Sha256, bytes.Length));
                }
                foreach (var notice in staged)
                    if (documents.Add(notice.Identity))
                    {
                        result.Add(notice.Notice);
                        total += notice.Bytes;
                    }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or DecoderFallbackException)
            {
                // The failure is logged and reading continues with the next package.
                log.Write(LogLevel.Warning,
                    $"notices.read_failed operationId={operationId} gameId={gameId} productId={entry.Catalog.PatchId} error={ex.GetType().Name} recovery=redownload-package");
            }
        }
        log.Write(LogLevel.Info, $"notices.loaded operationId={operationId} gameId={gameId} documents={result.Count} bytes={total}");
        return result;
    }
}
