/*
 * Turns absolute folder paths into one canonical spelling so they can be compared
 * case-insensitively and deduplicated.
 */
namespace Dalrivel.Core;
/// <summary>
/// Produces stable absolute folder names for comparison and persistence.
/// </summary>
public static class FolderPaths
{
    /// <summary>
    /// Relative, empty or whitespace input throws ArgumentException. Otherwise the path is
    /// resolved, alternate separators are converted, and the trailing separator is trimmed, so
    /// "C:/Games/" becomes "C:\Games".
    /// </summary>
    public static string Normalize(string path) => string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ? throw new ArgumentException("An absolute folder path is required") : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
    public static List<string> Distinct(IEnumerable<string> paths) => paths.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    public static List<string> Suggestions(IEnumerable<string> candidates, IEnumerable<string> selected)
    {
        var existing = Distinct(selected).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both sides are normalized first, so spelling differences cannot hide an already selected
        // folder.
        return [.. Distinct(candidates).Where(p => !existing.Contains(p))];
    }
}
