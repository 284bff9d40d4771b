namespace Dalrivel.Core;

/// <summary>
/// The user's settings, saved as preferences.json in the data folder. A null folder list reads as
/// empty, and a null DownloadFolder means Downloads under the data folder.
/// </summary>
/// <param name="Language">"auto" follows the system language, otherwise a language code.</param>
/// <param name="LogLevel">The most detailed level written to the log.</param>
/// <param name="DownloadFolder">The current download folder.</param>
/// <param name="PreviousDownloadFolders">Download folders used before, still holding downloads.</param>
/// <param name="AutomaticPatchDownloads">Whether patch updates are downloaded without asking.</param>
/// <param name="AutomaticPatchDownloadFolders">Game folders whose patch updates download automatically.</param>
/// <param name="ExcludedGameFolders">Game folders the user excluded; exclusion wins over automatic downloads.</param>
/// <param name="AutomaticAppUpdates">Whether app updates are fetched without asking.</param>
public sealed record AppPreferences(
    string Language,
    LogLevel LogLevel,
    string? DownloadFolder,
    string[]? PreviousDownloadFolders,
    bool AutomaticPatchDownloads,
    string[]? AutomaticPatchDownloadFolders,
    string[]? ExcludedGameFolders,
    bool AutomaticAppUpdates);
