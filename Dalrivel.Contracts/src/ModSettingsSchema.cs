/*
 * Reads a mod settings schema from bytes and rejects it unless every rule holds, so callers of
 * Read only ever get a validated instance. Validate checks the header, up to 8 INI files, and up
 * to 200 controls. Each control must bind to a unique file, section and key, carry values that fit
 * its type, and have an allowed default. A depth-first walk then confirms that visibility and
 * enablement conditions point at real controls and form no cycle. The first failing check throws
 * InvalidDataException.
 */
using System.Text.RegularExpressions;
namespace Dalrivel.Contracts;
public sealed record ModSettingsSchema(int SchemaVersion, string SchemaId, SettingsFile[] Files, SettingControl[] Controls) {
    /// <summary>
    /// The length is checked before deserializing, and the same 524288-byte (512 KiB) cap is passed
    /// on to the reader.
    /// </summary>
    public static ModSettingsSchema Read(ReadOnlySpan<byte> bytes) { if (bytes.Length > 524288) throw new InvalidDataException("Settings schema exceeds limit"); var value = ReleaseDocuments.Read<ModSettingsSchema>(bytes, 524288); value.Validate(); return value; }
    public void Validate() {
        static void Need(bool value, string message) { if (!value) throw new InvalidDataException(message); }
        // The property patterns also fail when Files or Controls is null, so later loops can
        // iterate them without null checks.
        Need(SchemaVersion == 1 && ValidId(SchemaId) && Files is { Length: <= 8 } && Controls is { Length: <= 200 }, "Invalid settings schema");
        var activeFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Paths are deduplicated case-insensitively, so "A.ini" and "a.ini" count as the same
        // file.
        foreach (var file in Files) { Need(file is not null, "Null settings file"); PatchImportManifest.ValidatePath(file.Path); Need(file.Path.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) && activeFiles.Add(file.Path) && file.DuplicateKeys == "reject-edit" && file.Encoding is "utf-8" or "utf-8-bom" or "utf-16le" or "windows-1251" or "windows-1252", "Invalid settings file policy"); }
        var ids = new Dictionary<string, SettingControl>();
        var bindings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var control in Controls) {
            // Control ids use the default ordinal comparer, so unlike file paths they are
            // case-sensitive.
            Need(control is not null && ValidId(control.Id) && ids.TryAdd(control.Id, control), "Invalid or duplicate control identity");
            var binding = control.Binding; Need(ValidText(control.Label) && ValidText(control.Group) && (control.Help is null || ValidText(control.Help)) && control.Order is >= 0 and <= 10_000, "Missing settings labels");
            // The binding's file must be one of the declared files. Section and key are 1 to 100
            // characters and exclude control characters, as well as brackets in the section and
            // '=' in the key.
            Need(binding is not null && activeFiles.Contains(binding.File) && binding.Section is { Length: > 0 and <= 100 } && !binding.Section.Any(ch => char.IsControl(ch) || ch is '[' or ']') && binding.Key is { Length: > 0 and <= 100 } && !binding.Key.Any(ch => char.IsControl(ch) || ch == '='), "Invalid INI binding");
            // Section and key cannot contain a newline, because it is a control character, so
            // joining the parts with '\n' cannot merge two distinct sections or keys.
            Need(bindings.Add($"{binding.File}\n{binding.Section}\n{binding.Key}"), "Duplicate settings binding");
            Need(control.Type is "toggle" or "slider" or "dropdown", "Unknown settings control");
            if (control.Type == "toggle") Need(SettingControl.ValidRaw(control.TrueValue) && SettingControl.ValidRaw(control.FalseValue) && control.TrueValue != control.FalseValue, "Invalid toggle values");
            if (control.Type == "dropdown") Need(control.Options is { Length: > 0 and <= 100 } && control.Options.All(o => o is not null && ValidText(o.Label) && SettingControl.ValidRaw(o.Value)) && control.Options.Select(o => o.Value).Distinct().Count() == control.Options.Length, "Invalid dropdown options");
            // The step may have no more decimals than Precision allows. Step 0.25 with Precision 1
            // rounds to 0.2 and is rejected, while Precision 2 accepts it. A null Step fails the
            // lifted "> 0m" comparison.
            if (control.Type == "slider") Need(control.Minimum is not null && control.Maximum is not null && control.Maximum >= control.Minimum && control.Step > 0m && control.Precision is >= 0 and <= 6 && decimal.Round(control.Step!.Value, control.Precision!.Value) == control.Step && !(control.Ticks?.Length > 100), "Invalid slider limits");
            Need(control.Allows(control.Default), "Default is outside allowed values");
        }
        // visiting holds ids on the current recursion path and visited holds finished ones.
        // Meeting an id that is already on the path means a cycle.
        var visiting = new HashSet<string>(); var visited = new HashSet<string>();
        void Visit(SettingControl c) {
            if (visited.Contains(c.Id)) return; Need(visiting.Add(c.Id), "Cyclic settings conditions");
            // The condition's value must be allowed by the target control. A control that
            // conditions on itself fails here, because its id is still in visiting.
            foreach (var condition in new[] { c.VisibleWhen, c.EnabledWhen }.OfType<SettingCondition>()) { Need(ids.TryGetValue(condition.ControlId, out var target) && target.Allows(condition.Value), "Invalid settings condition"); Visit(ids[condition.ControlId]); }
            visiting.Remove(c.Id); visited.Add(c.Id);
        }
        foreach (var c in Controls) Visit(c);
    }
    /// <summary>
    /// The requested locale is used first, then "en", then an empty string.
    /// </summary>
    public static string Localize(Dictionary<string,string> text, string locale) => text.GetValueOrDefault(locale) ?? text.GetValueOrDefault("en") ?? "";
    /// <summary>
    /// An id starts with a letter or digit and is at most 96 characters long.
    /// </summary>
    internal static bool ValidId(string? value) => value is not null && Regex.IsMatch(value, "^[A-Za-z0-9][A-Za-z0-9_-]{0,95}$");
    /// <summary>
    /// Requires non-blank English text, at most 32 entries, keys up to 12 characters and values up
    /// to 2000 characters.
    /// </summary>
    internal static bool ValidText(Dictionary<string,string>? text) => text is not null && text.TryGetValue("en", out var english) && !string.IsNullOrWhiteSpace(english) && text.Count <= 32 && text.All(p => p.Key.Length <= 12 && p.Value is not null && p.Value.Length <= 2000);
}
