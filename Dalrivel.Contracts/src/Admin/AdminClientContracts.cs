/*
 * JSON records for an admin client: views of patch reasons and app uploads, and request bodies for
 * editing Russian reasons, starting uploads, scanning patches and toggling availability.
 */
namespace Dalrivel.Contracts.Admin;

using System.Text.Json.Serialization;

public sealed record PatchReasonView(string Key, string English, string Russian);

/// <summary>
/// Disallow makes System.Text.Json throw a JsonException when the body has a property the record
/// lacks, so misspelled fields fail instead of being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PatchReasonsEdit(Dictionary<string, string> Russian);

public sealed record AppUploadView(
    string Id,
    string FileName,
    long Length,
    string State,
    string? Version,
    string? ReleaseId,
    string Message,
    DateTimeOffset CreatedAt,
    bool? DownloadEnabled = null);

/// <summary>
/// Changelog may be omitted and then stays null.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AppUploadRequest(
    string FileName,
    long Length,
    Dictionary<string, string>? Changelog = null);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PatchUploadRequest(
    string FileName,
    long Length,
    Dictionary<string, string>? Changelog = null);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PatchScanRequest(bool SubmitFile);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PatchAvailabilityRequest(bool Enabled);
