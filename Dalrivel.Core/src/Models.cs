// Bundled package file and game edition data with no I/O authority.
namespace Dalrivel.Core;

/// <summary>
/// Kind defaults to "immutable" when a package entry leaves it out.
/// </summary>
public record PackageFile(string Path, string Sha256, string Kind = "immutable");
/// <summary>
/// BuildId may be null, and LAA management then treats the edition as unmatched.
/// </summary>
public record Edition(string Name, string ProductName, string Version, Dictionary<string, string> Hashes, string? BuildId = null);
