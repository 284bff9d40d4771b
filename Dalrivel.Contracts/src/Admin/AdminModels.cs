/*
 * Immutable positional records for admin data: a patch upload's file, release and scan status,
 * whether scanning is configured, and an error response with per-field violations.
 */
using System;
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts.Admin;

/// <summary>
/// Parameters after CreatedAt are optional and default to null, or false for
/// ScanSubmissionEligible.
/// </summary>
public sealed record PatchUploadView(string Id, string GameId, string FileName, long Length, string State, string Version, string ReleaseId, string[] SupportedEditions, string ScanState, string ReportUrl, DateTimeOffset? ScannedAt, int? Detections, string Message, DateTimeOffset CreatedAt, bool? DownloadEnabled = null, int? EnginesScanned = null, PatchReasonView[] Reasons = null, string Revision = null, long? ManualLength = null, bool ScanSubmissionEligible = false, AssetPackInfo AssetPack = null);
public sealed record VirusTotalConfiguration(bool Configured);
public sealed record AdminFieldViolation(string Field, string Code);
/// <summary>
/// The attribute applies to the generated Violations property, so JSON output leaves it out when
/// null.
/// </summary>
public sealed record AdminProblem(string Type, string Title, int Status, string Code, string Detail, string RequestId, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AdminFieldViolation[] Violations = null);
