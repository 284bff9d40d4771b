using Dalrivel.Contracts;

namespace Dalrivel.Core;

/// <summary>
/// A data file that should be removed as part of desktop cleanup.
/// </summary>
/// <param name="Root">Root directory belonging to the file.</param>
/// <param name="File">Data file metadata.</param>
public sealed record RemovalDataFile(
    string Root,
    ManifestFile File);
