/*
 * Appends timestamped lines to one log file, dropping any message whose level is above Level. One
 * lock serialises writers, and I/O or access failures are traced instead of thrown.
 */
namespace Dalrivel.Core;

public sealed class AppLog(string folder) {
    public LogLevel Level { get; set; } = LogLevel.Info;
    readonly object gate = new();

    public void Write(LogLevel level, string message) {
        if (level > Level) return;
        lock (gate) {
            try {
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "dalrivel.log");
                // Past 2,000,000 bytes the log is renamed over any older .previous file, so at
                // most one rotated copy is kept.
                if (File.Exists(path) && new FileInfo(path).Length > 2_000_000) {
                    File.Move(path, path + ".previous", true);
                }
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}");
            }
            // Logging is opportunistic and must not prevent cleanup or recovery.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                System.Diagnostics.Trace.WriteLine("DALRIVEL logging unavailable: " + ex.GetType().Name);
            }
        }
    }
}
