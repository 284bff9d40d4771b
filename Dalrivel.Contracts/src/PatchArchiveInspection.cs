/*
 * Archive inspection result: the manifest, its SHA-256 hash and its length.
 */
namespace Dalrivel.Contracts;
public sealed record PatchArchiveInspection(PatchImportManifest Manifest, string Sha256, long Length);
