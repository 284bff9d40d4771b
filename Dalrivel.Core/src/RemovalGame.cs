using Dalrivel.Contracts;

namespace Dalrivel.Core;

/// <summary>Immutably identifies one managed game folder covered by removal.</summary>
public sealed record RemovalGame(string Folder, Catalog Catalog, Receipt Receipt);
/// <summary>Removal couldn't safely restore or identify a user-owned item.</summary>
public sealed class RemovalProblem(string key, string path, Exception? cause = null) : IOException(key, cause) {
  /// <summary>
  /// Stable identifier describing the kind of removal failure.
  /// </summary>
  public string Key { get; } = key;
  /// <summary>
  /// The game folder or data path the failure concerns.
  /// </summary>
  public string AffectedPath { get; } = path;
}
