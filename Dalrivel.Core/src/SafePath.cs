namespace Dalrivel.Core;

/// <summary>
/// Resolves and removes paths only inside a folder the program owns, so a crafted relative path,
/// a link or a file the program did not write can never redirect a write or a deletion.
/// </summary>
public static class SafePath
{
    /// <summary>
    /// Joins a '/'-separated relative path to root. Rooted paths, empty, "." and ".." segments
    /// are refused, and so is any result that does not stay under root.
    /// </summary>
    public static string Under(string root, string relative)
    {
        var full = Path.GetFullPath(root);
        // Windows callers may join with a backslash (PatchReportLogs), so both separators split segments.
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains(':')
            || relative.Split('/', '\\').Any(part => part.Length == 0 || part is "." or ".."))
            throw new UserFacingException("ErrorUnsafePath", relative);
        var path = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(Path.TrimEndingDirectorySeparator(full) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UserFacingException("ErrorUnsafePath", relative);
        return path;
    }

    /// <summary>
    /// Refuses a path when it, or any parent that exists, is a symbolic link, junction or other
    /// reparse point; a missing path is accepted.
    /// </summary>
    public static string NoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            var info = new FileInfo(current);
            if (info.Exists || Directory.Exists(current))
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null)
                    throw new UserFacingException("ErrorLinkedPath", current);
        }
        return path;
    }

    /// <summary>
    /// Deletes the listed files under root, then every folder they leave empty, root included.
    /// Anything not listed stays, and so does the folder holding it. A missing root is done.
    /// </summary>
    public static void DeleteOwnedTree(string root, IEnumerable<string> owned)
    {
        if (!Directory.Exists(root)) return;
        NoLinks(root);
        foreach (var relative in owned.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var path = Under(root, relative);
            NoLinks(path);
            if (File.Exists(path)) File.Delete(path);
        }
        // Deepest folders first, so a parent is empty by the time it is reached.
        foreach (var folder in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
            .OrderByDescending(f => f.Length).Append(root))
            if (!new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint)
                && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
    }

    /// <summary>
    /// Fails when the tree under root holds a link or a file that is not listed; a missing root
    /// holds nothing.
    /// </summary>
    public static void InspectOwnedTree(string root, IEnumerable<string> owned)
    {
        NoLinks(root);
        if (!Directory.Exists(root)) return;
        var expected = owned.Select(relative => Under(root, relative)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) || entry.LinkTarget is not null)
                throw new UserFacingException("ErrorLinkedPath", entry.FullName);
            if (entry is FileInfo && !expected.Contains(entry.FullName))
                throw new UserFacingException("ErrorUnexpectedFile", entry.FullName);
        }
    }
}
