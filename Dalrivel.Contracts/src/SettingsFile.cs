namespace Dalrivel.Contracts;

/// <summary>
/// One INI file a settings schema edits: its payload path, its text encoding and the policy for
/// keys that occur twice ("reject-edit" is the only one accepted).
/// </summary>
public sealed record SettingsFile(string Path, string Encoding, string DuplicateKeys);

/// <summary>
/// Where a control's value lives: a key in a section of one of the schema's files.
/// </summary>
public sealed record IniBinding(string File, string Section, string Key);

/// <summary>
/// One choice of a dropdown control: a localized label and the raw INI value it writes.
/// </summary>
public sealed record SettingOption(Dictionary<string, string> Label, string Value);

/// <summary>
/// Shows or enables a control only while another control holds the given raw value.
/// </summary>
public sealed record SettingCondition(string ControlId, string Value);

/// <summary>
/// A labelled mark on a slider's track.
/// </summary>
public sealed record SettingTick(decimal Value, Dictionary<string, string>? Label = null);
