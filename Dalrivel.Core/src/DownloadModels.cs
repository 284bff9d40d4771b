using Dalrivel.Contracts;

namespace Dalrivel.Core;

/// <summary>
/// One file in a download folder: the folder, and the file's '/'-separated path under it with its
/// length and SHA-256. An empty hash means the file was listed without hashing it.
/// </summary>
public sealed record DownloadFile(string Root, ManifestFile File);

/// <summary>
/// One item shown in a download folder. Kind is "package" (the stored copies of one release),
/// "transfer" or "app" (a cached archive with its owner record) or "partial" (an unfinished stage).
/// Id is the package key, the cache path or the stage folder name; Bytes is the size shown.
/// </summary>
public sealed record DownloadEntry(string Root, string Id, string Label, string Kind, long Bytes, DownloadFile[] Files);

/// <summary>
/// The exact, hashed files one delete or move may touch, and the download folders they lie in.
/// </summary>
public sealed record DownloadPlan(string Purpose, string OperationId, string[] Roots, DownloadFile[] Files);

/// <summary>
/// The journal of a download move. CreatedFiles are the destination paths the move itself
/// creates, which may be partly written after an interruption; Committed is set once the settings
/// name the destination, after which only the sources remain to be removed.
/// </summary>
public sealed record DownloadMove(DownloadPlan Plan, string Destination, string[] CreatedFiles, bool Committed);
