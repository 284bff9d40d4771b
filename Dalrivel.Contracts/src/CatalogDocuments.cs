using System;

namespace Dalrivel.Contracts;

/// <summary>
/// A published catalog: its schema version, generation, publish time,
/// the games it lists and the offers it carries.
/// </summary>
public sealed record CatalogSnapshot(
    int SchemaVersion,
    long Generation,
    DateTimeOffset PublishedAt,
    CatalogGameDefinition[] Games,
    SignedOffer[] Offers);

/// <summary>
/// One offer listed in the catalog snapshot: the product, its kind, the
/// channel and release it belongs to, and the <c>Descriptor</c> target
/// that describes what to install.
/// </summary>
public sealed record SignedOffer(
    string ProductId,
    string Kind,
    string Channel,
    string ReleaseId,
    long ReleaseSequence,
    TargetReference Descriptor);
