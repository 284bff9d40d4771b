/*
 * Collects the tails of DALRIVEL.log files from up to four folders that hold the installed
 * catalog's DLLs. All logs share one byte budget. User paths, URL queries and secret fields are
 * redacted before the text goes into a problem report.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static System.Environment;
using System.Text;
using System.Text.RegularExpressions;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

public static class PatchReportLogs
{
    public static ProblemReportLog[] Collect(string folder, Catalog installed)
    {
        var recent = new List<ProblemReportLog>();
        // A shared budget for all logs, reduced by each added log's final UTF-8 size.
        var remaining = ProblemReportDraft.MaxLogBytes;
        // Only logs beside the installed runtime's libraries can accompany its problem report.
        foreach (var directory in installed.Files.Where(f => f.Path.EndsWith(".dll", System.StringComparison.OrdinalIgnoreCase))
                     .Select(f => Path.GetDirectoryName(f.Path.Replace('/', Path.DirectorySeparatorChar)) ?? "")
                     .Distinct(System.StringComparer.OrdinalIgnoreCase).Take(4))
        {
            if (remaining <= 0) break;
            // An empty directory means the DLL sits at the install root.
            var relative = directory.Length == 0 ? "DALRIVEL.log"
                : Path.Combine(directory, "DALRIVEL.log");
            var path = SafePath.Under(folder, relative);
            if (!File.Exists(path)) continue;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Reads only the newest bytes: a 5000-byte log with 3000 bytes remaining yields its
            // last 3000.
            var count = (int)System.Math.Min(stream.Length, remaining);
            stream.Seek(-count, SeekOrigin.End);
            var bytes = new byte[count];
            stream.ReadExactly(bytes);
            var text = Scrub(Encoding.UTF8.GetString(bytes));
            // Redaction may lengthen the text; retain the newest bytes after the final redaction.
            while (Encoding.UTF8.GetByteCount(text) > remaining) text = text[System.Math.Min(text.Length, 1024)..];
            remaining -= Encoding.UTF8.GetByteCount(text);
            // The first log keeps the plain name, and later ones become DALRIVEL-2.log,
            // DALRIVEL-3.log and so on.
            recent.Add(new ProblemReportLog(recent.Count == 0 ? "DALRIVEL.log" : $"DALRIVEL-{recent.Count + 1}.log", text));
        }
        return [.. recent];
    }

    /// <summary>Redacts local identities, download credentials, and common secret field values.</summary>
    public static string Scrub(string text)
    {
        text = text.Replace("\0", "");
        var home = GetFolderPath(SpecialFolder.UserProfile);
        // Skipped when empty, since String.Replace throws on an empty search string.
        if (home.Length > 0)
            text = text.Replace(home, "[user]", System.StringComparison.OrdinalIgnoreCase)
                .Replace(home.Replace('\\', '/'), "[user]", System.StringComparison.OrdinalIgnoreCase);
        // Also redacts the user folder name in any drive-letter Users path, which covers profiles
        // other than the current one.
        text = Regex.Replace(text, @"(?i)\b[A-Z]:[\\/]Users[\\/][^\s\\/]+", "[user]");
        text = Regex.Replace(text, @"(?i)(https?://[^\s?]+)\?[^\s]+", "$1?[redacted]");
        // Everything from the separator to the end of the line is replaced, and the matched field
        // name keeps its original casing.
        return Regex.Replace(text, @"(?i)\b(token|password|authorization|api[_-]?key|secret)\s*[:=]\s*[^\r\n]+",
            "$1=[redacted]");
    }
}
