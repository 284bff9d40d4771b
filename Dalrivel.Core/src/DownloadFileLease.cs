namespace Dalrivel.Core;

/// <summary>
/// Holds the files and folders of one download operation. Each file stays open, so its bytes
/// can't change while the operation checks, copies or removes it, yet it can still be deleted
/// through its stream. Files are written and folders created or pruned only inside the roots the
/// lease was given; reading may reach anywhere.
/// </summary>
public sealed class DownloadFileLease(string[] roots) : IDisposable
{
    private readonly HashSet<string> held = roots.Select(FolderPaths.Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase);
    private readonly List<FileStream> streams = [];

    // Strictly inside a held folder; the folder itself does not count.
    private bool Within(string path) => held.Any(root =>
        path.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Opens a file and keeps it open until the lease is disposed. Others may read it, and it may
    /// be deleted, but nothing else can write it. create makes a new file and fails if one exists.
    /// </summary>
    public FileStream OpenFile(string path, bool write = false, bool create = false)
    {
        path = Path.GetFullPath(path);
        SafePath.NoLinks(path);
        if ((write || create) && !Within(path)) throw new IOException("Download file lies outside its folders");
        var stream = new FileStream(path, create ? FileMode.CreateNew : FileMode.Open,
            write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.Read | FileShare.Delete);
        streams.Add(stream);
        return stream;
    }

    /// <summary>
    /// Refuses a linked folder and marks it as a root this lease never removes. The folder may
    /// not exist yet.
    /// </summary>
    public void HoldDirectory(string directory)
    {
        directory = FolderPaths.Normalize(directory);
        SafePath.NoLinks(directory);
        held.Add(directory);
    }

    /// <summary>
    /// Creates a held folder or a folder inside one, refusing links along the way.
    /// </summary>
    public void EnsureDirectory(string? directory)
    {
        directory = FolderPaths.Normalize(directory ?? throw new IOException("Download folder is missing"));
        if (!held.Contains(directory) && !Within(directory)) throw new IOException("Download folder lies outside its roots");
        SafePath.NoLinks(directory);
        Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Removes the folders that this lease's deletions left empty, deepest first, up to but never
    /// including a held root. A folder that still holds a file or a link stays, and so do its parents.
    /// </summary>
    public void RemoveEmptyDirectories()
    {
        var emptied = streams.Select(s => s.Name).Where(path => !File.Exists(path)).SelectMany(Parents)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(p => p.Length);
        foreach (var folder in emptied)
            if (Directory.Exists(folder)) Prune(new DirectoryInfo(folder));
    }

    // A folder holding only empty folders counts as empty: an interrupted operation may have
    // emptied them through an earlier lease, which this one never opened.
    private static bool Prune(DirectoryInfo folder)
    {
        if (folder.LinkTarget is not null || folder.Attributes.HasFlag(FileAttributes.ReparsePoint) || folder.EnumerateFiles().Any()) return false;
        if (folder.EnumerateDirectories().ToArray().Count(child => !Prune(child)) > 0) return false;
        folder.Delete();
        return true;
    }

    private IEnumerable<string> Parents(string file)
    {
        for (var parent = Path.GetDirectoryName(file); parent is not null && Within(parent); parent = Path.GetDirectoryName(parent))
            yield return parent;
    }

    /// <summary>
    /// Deletes the file while its stream still holds it, so nothing can replace the bytes between
    /// the last check and the removal, then closes the stream.
    /// </summary>
    public static void Delete(FileStream stream)
    {
        File.Delete(stream.Name);
        stream.Dispose();
    }

    public void Dispose()
    {
        foreach (var stream in streams) stream.Dispose();
    }
}
