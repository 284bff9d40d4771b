/*
 * Describes one setting control bound to an INI entry, with texts keyed by string, and decides
 * whether a raw string value is acceptable for it: the shared raw check runs first, then a rule
 * chosen by Type.
 */
namespace Dalrivel.Contracts;

public sealed record SettingControl(
    string Id,
    string Type,
    Dictionary<string, string> Label,
    Dictionary<string, string> Group,
    int Order,
    IniBinding Binding,
    [property: System.Text.Json.Serialization.JsonPropertyName("default")]
    string Default,
    bool RestartRequired,
    Dictionary<string, string>? Help = null,
    string? TrueValue = null,
    string? FalseValue = null,
    Dictionary<string, string>? TrueLabel = null,
    Dictionary<string, string>? FalseLabel = null,
    decimal? Minimum = null,
    decimal? Maximum = null,
    decimal? Step = null,
    int? Precision = null,
    Dictionary<string, string>? Unit = null,
    SettingTick[]? Ticks = null,
    SettingOption[]? Options = null,
    SettingCondition? VisibleWhen = null,
    SettingCondition? EnabledWhen = null)
{
    /// <summary>
    /// Any Type other than the three listed is rejected. For a slider with Minimum 0, Maximum 1,
    /// Step 0.25 and Precision 2, "0.75" passes, "0.3" fails the step test, and "1e0" fails parsing
    /// because exponents are not allowed.
    /// </summary>
    public bool Allows(string value) => ValidRaw(value) && Type switch
    {
        "toggle" => value == TrueValue || value == FalseValue,
        "dropdown" => Options?.Any(o => o.Value == value) ?? false,
        "slider" => decimal.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var v)
            && Minimum is not null && Maximum is not null && Step is > 0
            && v >= Minimum && v <= Maximum && (v - Minimum.Value) % Step.Value == 0
            && Precision is >= 0 and <= 6 && decimal.Round(v, Precision.Value) == v,
        _ => false,
    };

    /// <summary>
    /// Null fails the pattern. Otherwise at most 256 characters are allowed, and no control
    /// characters such as newlines.
    /// </summary>
    public static bool ValidRaw(string value) => value is { Length: <= 256 } && !value.Any(char.IsControl);
}
