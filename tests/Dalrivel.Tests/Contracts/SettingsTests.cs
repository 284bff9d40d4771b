/*
 * Tests the settings schema and the diagnostics profile that refers to it. The default schema
 * holds a toggle, a slider shown when vsync is 1, and a dropdown enabled when scale is 1.5, all
 * bound to keys in the Video section of cfg/game.ini. Tests read the schema back from JSON and
 * check which raw strings each control accepts. Other cases break one rule at a time and match the
 * exact validation message.
 */
using Dalrivel.Contracts;
using static Dalrivel.Tests.Fx;

namespace Dalrivel.Tests;

public class SettingsTests
{
    static SettingControl Control(string id, string type, string value) =>
        new(id, type, En(id), En("Video"), 0, new("cfg/game.ini", "Video", id), value, false);
    static readonly SettingControl Toggle = Control("vsync", "toggle", "1") with { TrueValue = "1", FalseValue = "0" };
    /// <summary>
    /// The grid runs from 0.5 to 2 in steps of 0.25 with two decimals, so 1.25 is accepted while
    /// 0.6 is off the grid and 2.25 is past the maximum.
    /// </summary>
    static readonly SettingControl Slider = Control("scale", "slider", "1.0") with { Minimum = 0.5m, Maximum = 2m, Step = 0.25m, Precision = 2, VisibleWhen = new("vsync", "1") };
    static readonly SettingControl Dropdown = Control("mode", "dropdown", "low") with { Options = [new(En("Low"), "low"), new(En("High"), "high")], EnabledWhen = new("scale", "1.5") };
    static ModSettingsSchema Schema(params SettingControl[] controls) =>
        new(1, "settings1", [new("cfg/game.ini", "utf-8", "reject-edit")], controls.Length > 0 ? controls : [Toggle, Slider, Dropdown]);

    [Fact]
    public void SchemaReadsAndDiagnosticsSwitchesItsControls()
    {
        var schema = ModSettingsSchema.Read(Json(Schema()));
        Assert.Equal(["vsync", "scale", "mode"], schema.Controls.Select(c => c.Id));
        DiagnosticsProfile profile = new(1, "diag1", En("Send the log"), "settings1", [new("vsync", "0")], [new("logs", "game*.log", 1000)], 4, 4000);
        profile.Validate(schema);
        // Refused: a profile for another schema, a switch value the toggle does not allow, the
        // same switch twice, and a log pattern that reaches into a subfolder.
        foreach (var invalid in new[] { profile with { SettingsSchemaId = "other" }, profile with { Switches = [new("vsync", "2")] },
            profile with { Switches = [new("vsync", "0"), new("vsync", "1")] }, profile with { Logs = [new("logs", "sub/game.log", 1000)] } })
            Assert.Throws<InvalidDataException>(() => invalid.Validate(schema));
    }

    /// <summary>
    /// Values are matched as exact strings, so 1e0 for the slider and high with a trailing newline
    /// both fail.
    /// </summary>
    [Theory]
    [InlineData("scale", "1.25", true)]
    [InlineData("scale", "0.6", false)]
    [InlineData("scale", "2.25", false)]
    [InlineData("scale", "1e0", false)]
    [InlineData("vsync", "0", true)]
    [InlineData("vsync", "2", false)]
    [InlineData("mode", "high", true)]
    [InlineData("mode", "mid", false)]
    [InlineData("mode", "high\n", false)]
    public void ControlAllowsOnlyItsValues(string id, string value, bool allowed) =>
        Assert.Equal(allowed, Schema().Controls.Single(c => c.Id == id).Allows(value));

    [Theory]
    [InlineData("cycle", "Cyclic settings conditions")]
    [InlineData("unreachableCondition", "Invalid settings condition")]
    [InlineData("defaultOffGrid", "Default is outside allowed values")]
    [InlineData("stepFinerThanPrecision", "Invalid slider limits")]
    [InlineData("sameBinding", "Duplicate settings binding")]
    public void SchemaRefusesInconsistentControls(string fault, string message)
    {
        // cycle makes vsync depend on mode, while mode already depends on scale and scale on
        // vsync; yes is not a toggle value; precision 1 cannot express a step of 0.25; the copied
        // toggle keeps the vsync binding under a new id.
        var schema = fault switch
        {
            "cycle" => Schema(Toggle with { VisibleWhen = new("mode", "low") }, Slider, Dropdown),
            "unreachableCondition" => Schema(Toggle, Slider with { VisibleWhen = new("vsync", "yes") }),
            "defaultOffGrid" => Schema(Slider with { Default = "0.6", VisibleWhen = null }),
            "stepFinerThanPrecision" => Schema(Slider with { Precision = 1, VisibleWhen = null }),
            _ => Schema(Toggle, Toggle with { Id = "vsync2" }),
        };
        Assert.Equal(message, Assert.Throws<InvalidDataException>(schema.Validate).Message);
    }
}
