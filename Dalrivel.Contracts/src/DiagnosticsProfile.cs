/*
 * Validates a diagnostics profile against a mod settings schema. It checks the header fields and
 * limits, then each switch against the schema's controls, then each log policy's filename pattern,
 * size cap and directory. Directories go through the same path check used for import entries.
 */
using System.Text.RegularExpressions;

namespace Dalrivel.Contracts;

public sealed record DiagnosticSwitch(string ControlId, string Value);

public sealed record DiagnosticLog(string Directory, string FilenamePattern, long MaxBytes);

public sealed record DiagnosticsProfile(int SchemaVersion, string ProfileId, Dictionary<string, string> Instructions, string SettingsSchemaId, DiagnosticSwitch[] Switches, DiagnosticLog[] Logs, int MaxFiles, long MaxTotalBytes)
{
    public void Validate(ModSettingsSchema settings)
    {
        // Null Switches or Logs fail the property patterns. Each array holds at most 20 items, and
        // the combined byte cap is 100 MiB.
        ReleaseDocuments.Require(SchemaVersion == 1 && ReleaseDocuments.Id(ProfileId) && ReleaseDocuments.Localized(Instructions) && SettingsSchemaId == settings.SchemaId && Switches is { Length: <= 20 } && Logs is { Length: <= 20 } && MaxFiles is >= 1 and <= 20 && MaxTotalBytes is >= 1 and <= 104857600, "Invalid diagnostics profile");
        HashSet<string> controls = new(StringComparer.Ordinal);
        foreach (DiagnosticSwitch item in Switches)
        {
            // Null items and repeated ControlIds are rejected. The value must be one the matching
            // schema control allows.
            ReleaseDocuments.Require(item is not null && controls.Add(item.ControlId) && settings.Controls.Any(c => c.Id == item.ControlId && c.Allows(item.Value)), "Invalid diagnostic switch");
        }
        foreach (DiagnosticLog log in Logs)
        {
            // The pattern may use wildcards * and ? but no path separators. A null log fails the
            // property pattern.
            ReleaseDocuments.Require(log is { FilenamePattern.Length: > 0 and <= 100, MaxBytes: >= 1 and <= 104857600 } && Regex.IsMatch(log.FilenamePattern, @"^[A-Za-z0-9_. *?-]+$"), "Invalid diagnostic log policy");
            PatchImportManifest.ValidatePath(log.Directory);
        }
    }
}
