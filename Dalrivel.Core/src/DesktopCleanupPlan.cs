namespace Dalrivel.Core;

/// <summary>
/// Describes desktop cleanup actions.
/// </summary>
/// <param name="DataRoot">Managed data root.</param>
/// <param name="DownloadRoots">Download roots.</param>
/// <param name="Games">Installed games to remove.</param>
/// <param name="Files">Data files to remove.</param>
public sealed record DesktopCleanupPlan(
    string DataRoot,
    string[] DownloadRoots,
    RemovalGame[] Games,
    RemovalDataFile[] Files);
