/*
 * Immutable record carrying a protocol version, feature names and four size limits.
 */
namespace Dalrivel.Contracts.Admin;

/// <summary>
/// Record equality compares the Features array by reference, not by its contents.
/// </summary>
public sealed record OperatorCapabilities(
    int ProtocolVersion,
    string[] Features,
    long JsonLimit,
    long MediaLimit,
    long DesktopReleaseLimit,
    long ServerReleaseLimit);
