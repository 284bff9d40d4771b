namespace Dalrivel.Contracts;

/// <summary>
/// The archive a user can download by hand: its file name, byte length and SHA-256 hash.
/// </summary>
public sealed record ManualArchive(string FileName, long Length, string Sha256);

/// <summary>
/// Whether a release can be downloaded now, and why not when it can't.
/// </summary>
public sealed record DownloadAvailability(bool Enabled, string? Reason = null);

/// <summary>
/// The public outcome of a release's malware scan.
/// </summary>
public sealed record VirusTotalReport(string State, string? ReportUrl = null, DateTimeOffset? ScannedAt = null, int? Detections = null, int? EnginesScanned = null);
