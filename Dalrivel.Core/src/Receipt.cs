/*
 * Describes an install's folder, state and backup entries; other fields are optional, and
 * SchemaVersion defaults to 1.
 */
using System.Text.Json.Serialization;
namespace Dalrivel.Core;

public record Receipt(string Folder, string PackageVersion, string State, List<BackupEntry> Files,
    int SchemaVersion = 1, string? GameId = null, string Baseline = "original-game",
    string? ReleaseId = null, long? ReleaseSequence = null, string? PatchId = null,
    string[]? GameExecutables = null, Catalog? InstalledCatalog = null);
