using System.Diagnostics;
namespace Dalrivel.Core;
/// <summary>
/// Refuses catalog mutations while a known game executable is alive.
/// </summary>
public static class GameProcessGuard
{
    /// <summary>
    /// Throws <see cref="UserFacingException"/> when a process based on the catalog candidate is running.
    /// </summary>
    /// <param name="folder">Game root expected to own the process.</param>
    /// <param name="catalog">Candidate metadata used for process detection.</param>
    /// <param name="retainedExecutables">Additional installed executable paths that must remain closed during unlisted mutation sessions.</param>
    public static void RequireClosed(string folder, Catalog catalog, IEnumerable<string>? retainedExecutables = null)
    {
        // The candidate, companion processes and retained executables are checked together, each
        // name once regardless of case. Null lists count as empty.
        foreach (string candidate in ((string[])[catalog.Candidate, ..catalog.CompanionProcesses ?? [], ..retainedExecutables ?? []]).Distinct(StringComparer.OrdinalIgnoreCase)) {
            string exact = SafePath.Under(folder, candidate); string name = Path.GetFileNameWithoutExtension(candidate);
            // Lookup by name alone also finds same-named programs elsewhere, so the full path is
            // compared afterwards. Each process object is disposed after its check.
            foreach (Process process in Process.GetProcessesByName(name)) using (process) {
                try {
                    if (process.HasExited) continue;
                    string? file = process.MainModule?.FileName;
                    // A process whose module path is unreadable is treated as the game, so this
                    // guard blocks rather than lets a possible game run through.
                    if (file is null || Path.GetFullPath(file).Equals(exact, StringComparison.OrdinalIgnoreCase)) throw new UserFacingException("ErrorGameRunning");
                } catch (InvalidOperationException) { continue; } catch (System.ComponentModel.Win32Exception) { throw new UserFacingException("ErrorProcessUnknown"); }
            }
        }
    }
}
