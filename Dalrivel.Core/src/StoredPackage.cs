/*
 * Records a cached package's catalog, size and optional archive hash and length.
 */
using System.Runtime.CompilerServices;

namespace Dalrivel.Core;

public sealed record CachedArtifact(string Sha256, long Length);

public sealed record StoredPackage(string Key, Catalog Catalog, DateTimeOffset AddedAt, long Bytes, CachedArtifact? Archive = null);
