/*
 * Defines immutable records for release listings, patch details and download counts, serialized
 * with System.Text.Json. ReleaseSummary leaves its four optional fields out of the JSON when they
 * are null. ReleasePage groups summaries and carries a cursor. DownloadStatistics works out a
 * public download count, and GameSectionKinds checks section kind strings against a fixed list.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts
{
public sealed record ReleaseSummary(
    string ReleaseId,
    string ProductId,
    string Version,
    int Revision,
    long ReleaseSequence,
    string Status,
    DateTimeOffset PublishedAt,
    ContentDocument Changelog,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WithdrawalReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DownloadAvailability? Download = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] VirusTotalReport? VirusTotal = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ManualArchive? Archive = null);

public sealed record ReleasePage(
    string ProductId,
    long HighWaterSequence,
    string? OfferedReleaseId,
    ReleaseSummary[] Items,
    string? NextCursor);

public sealed record ReleaseReference(string ReleaseId, TargetReference Descriptor);

public sealed record PatchDetail(
    PatchSummary Patch,
    ContentDocument Content);

public sealed record DownloadStatistics(
    string ProductId,
    long WebsiteDownloads,
    long AppInstalls,
    DateTimeOffset? Since)
{
    /// <summary>
    /// For a patch, returns website downloads plus app installs; otherwise returns website
    /// downloads alone.
    /// </summary>
    public long PublicDownloads(bool patch)
    {
        if (!patch)
            return WebsiteDownloads;

        const long JavaScriptSafeIntegerMax = 9007199254740991L;
        // checked throws OverflowException if the long sum overflows. The result is capped at
        // 2^53−1, so 9e15 + 1e14 gives 9007199254740991.
        return Math.Min(JavaScriptSafeIntegerMax, checked(WebsiteDownloads + AppInstalls));
    }
}

public sealed record PublicDownloadStatistics(string ProductId, long Downloads, DateTimeOffset? Since);

public static class GameSectionKinds
{
    public static readonly string[] All = ["gallery", "features", "changelog", "whatsNext"];

    /// <summary>
    /// Uses case-sensitive ordinal equality, so "Gallery" or null returns false.
    /// </summary>
    public static bool Contains(string kind) => Array.Exists(All, k => k == kind);
}
}
