/*
 * Pairs a cached value with when it was saved and an offline flag.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Dalrivel.Core;

namespace Dalrivel.Client;

public sealed record CachedContent<T>(T Value, DateTimeOffset SavedAt, bool Offline = false);
