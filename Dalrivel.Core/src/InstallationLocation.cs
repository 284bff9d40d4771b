namespace Dalrivel.Core;

/// <summary>
/// Compares folders the program writes into, so one can never be placed inside another.
/// </summary>
public static class InstallationLocation
{
    /// <summary>
    /// True when both name the same folder or one lies inside the other. Case and trailing
    /// separators are ignored, and a folder only contains another on a separator boundary, so
    /// "D:\Games" does not contain "D:\Games2".
    /// </summary>
    public static bool Overlaps(string a, string b)
    {
        a = FolderPaths.Normalize(a); b = FolderPaths.Normalize(b);
        return a.Equals(b, StringComparison.OrdinalIgnoreCase) || Inside(a, b) || Inside(b, a);
    }

    // A drive root already ends with its separator.
    private static bool Inside(string child, string parent) =>
        child.StartsWith(Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
