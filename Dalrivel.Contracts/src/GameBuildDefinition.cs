/*
 * Immutable records describing a game build: executable, edition values, per-file SHA-256
 * fingerprints, a validation level with notes, and optional store metadata.
 */
namespace Dalrivel.Contracts;
public sealed record BuildFingerprint(string Path,string Sha256);
public sealed record BuildValidation(string Level,Dictionary<string,string> Notes);
public sealed record GameBuildDefinition(string BuildId,string Executable,Dictionary<string,string> Edition,BuildFingerprint[] Fingerprints,BuildValidation Validation,string? Store=null,string? ProductName=null,string? FileVersion=null);
