// The installer-owned index is never an Elden Ring or Nightreign game-folder receipt: it separately preserves
// DLC and DLC-other changes after the legacy base receipt has been restored or deleted.
namespace Dalrivel.Core;

using System.IO;

public record ManagedInstall(string Folder, Catalog Catalog);

/// <summary>Commit DALRIVEL-specific data only after its owning game-folder receipt commits; stale rows self-heal.</summary>
public sealed class ManagedInstallIndex
{
    string data;

    public ManagedInstallIndex(string data) => this.data = data;

    /// <summary>Constrain map-controlled update evidence names to the preserved evidence tree.</summary>
    string Under(string path) => SafePath.Under(data, path);

    /// <summary>Hold the manifest read-compare-write transaction across installer processes.</summary>
    public IDisposable Lock()
    {
        // Links are rejected before the data directory is created or the lock file is opened.
        SafePath.NoLinks(data);
        Directory.CreateDirectory(data);
        // The exclusive share turns this file into a cross-process mutex for as long as the
        // returned stream stays open.
        return new FileStream(Under("managed-installs.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>Read only a bounded manifest with unique canonical normalized Steam folders.</summary>
    public ManagedInstall[] Read()
    {
        var index = Under("managed-installs.json");
        if (!File.Exists(index)) return [];
        if (new FileInfo(index).Length > 32 * 1024 * 1024) throw new InvalidDataException("Managed install index exceeds its limit");
        var result = JsonStore.Read<ManagedInstall[]>(index);
        // A file of at most 10000 rows is accepted, each with a fully qualified folder and a
        // catalog. Two folders that normalize to the same path make the whole index invalid.
        if (result.Length > 10000 || result.Any(e => !Path.IsPathFullyQualified(e.Folder) || e.Catalog is null) || result.Select(e => FolderPaths.Normalize(e.Folder)).Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.Length) throw new InvalidDataException("Invalid managed install index");
        return result;
    }

    /// <summary>Record a just-committed owner while preserving every unrelated game entry.</summary>
    public void Track(string folder, Catalog catalog)
    {
        // Disposing the stream right away releases the lock once the row has been written.
        using var tracking = Begin(folder, catalog);
    }

    /// <summary>Record ownership before the game mutation; caller commits the game-folder owner first, then disposes this.</summary>
    public IDisposable Begin(string folder, Catalog catalog)
    {
        var tracking = Lock();
        try
        {
            // New ownership is refused while a removal is still pending.
            if (File.Exists(Under("removal.pending"))) throw new IOException("Finish removing DALRIVEL before installing patches");
            var normalized = FolderPaths.Normalize(folder);
            // Any existing row for the same normalized folder is replaced, so repeated calls never
            // create duplicates.
            var updated = Read().Where(e => !e.Folder.Equals(normalized, StringComparison.OrdinalIgnoreCase)).Append(new(normalized, catalog)).ToArray();
            JsonStore.Write(Under("managed-installs.json"), updated);
            // On success the lock is passed to the caller, who must dispose it after committing
            // the game-folder receipt.
            return tracking;
        }
        catch
        {
            // On failure the lock is released here, because the caller never receives it.
            tracking.Dispose();
            throw;
        }
    }

    /// <summary>Seed the manifest from complete old receipts left by prior releases; absence of mods is not ownership.</summary>
    public void Import(IEnumerable<GameInstall> games, Catalog legacy)
    {
        foreach (var game in games.Where(g => Directory.Exists(g.Folder)))
        {
            var receipt = FixManager.ReadReceipt(game.Folder, null);
            if (receipt is null) continue;
            // A receipt with no catalog falls back to the legacy catalog only when its game id is
            // missing or equals the legacy id. Any other id is skipped.
            var managed = receipt.InstalledCatalog ?? (receipt.GameId == legacy.Id || receipt.GameId is null ? legacy : null);
            if (managed is not null) Track(game.Folder, managed);
        }
    }

    /// <summary>After no receipt remains in a folder, remove the index owner instead of accumulating stale rows.</summary>
    public void Forget(string folder)
    {
        using var tracking = Lock();
        // The row is kept while a base receipt or any asset-pack receipt still exists in the
        // folder.
        if (FixManager.ReadReceipt(folder, null) is not null || FixManager.AssetPackReceipts(folder).Length != 0) return;
        JsonStore.Write(Under("managed-installs.json"), Read().Where(e => !e.Folder.Equals(FolderPaths.Normalize(folder), StringComparison.OrdinalIgnoreCase)).ToArray());
    }
}
