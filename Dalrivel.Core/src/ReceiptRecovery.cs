using System.Text.Json;
namespace Dalrivel.Core;
/// <summary>
/// Extension helper for marking a receipt as mid-recovery; it copies the receipt through a
/// with-expression instead of mutating it.
/// </summary>
internal static class ReceiptRecovery
{
    /// <summary>
    /// Only State changes, and it is always set to "Recovering" whatever it was before; every other
    /// member of the receipt carries over as it was.
    /// </summary>
    public static Receipt WithRecovery(this Receipt receipt) => receipt with { State = "Recovering" };
}
/// <summary>
/// Describes files whose evidence is incomplete but whose names, versions, and bytes still match a release.
/// </summary>
/// <param name="Version">Version observed for the matching component.</param>
/// <param name="MatchingComponents">Catalog-defined components whose bundled metadata identifies the candidate.</param>
/// <param name="Complete">Indicates that every recognized component supports the candidate.</param>
public sealed record ManualInstallation(string Version, string[] MatchingComponents, bool Complete, string? ReleaseId = null);
/// <summary>
/// Records game settings files and values that external installers may need to preserve.
/// </summary>
/// <param name="Folder">Game root that owns the snapshot.</param>
/// <param name="SchemaId">Game-specific schema identifier.</param>
/// <param name="Version">Product version observed when the snapshot was taken.</param>
/// <param name="Files">Captured settings bytes, keyed by relative path.</param>
/// <param name="Values">Captured scalar settings values, keyed by stable value identifier.</param>
public sealed record GameSettingsSnapshot(string Folder, string SchemaId, string Version, Dictionary<string, byte[]> Files, Dictionary<string, string> Values, string? ReleaseId = null);
