/*
 * Holds the identity, hash and status of one discovered game directory as an immutable record,
 * with a check for edition support.
 */
namespace Dalrivel.Core;

/// <summary>One game directory as found during discovery.</summary>
public record GameInstall(
    string Folder,
    string Product,
    string Version,
    string Sha256,
    string Edition,
    string Status,
    string? GameId = null,
    string? Title = null,
    bool Missing = false,
    string? BuildId = null,
    string? Executable = null) {
    /// <summary>
    /// Edition is declared non-nullable, so this is false only when null is passed in anyway.
    /// </summary>
    public bool Supported => Edition is not null;
}
