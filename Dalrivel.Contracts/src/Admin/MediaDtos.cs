/*
 * Immutable media records: a reservation request, and an asset view that adds id, state, optional
 * dimensions and URL.
 */
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts.Admin;

/// <summary>
/// System.Text.Json deserialization fails on any JSON property matching no parameter, rather than
/// ignoring it; an omitted Silent becomes false.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MediaReservation(
    string FileName,
    string MediaType,
    long Length,
    string Sha256,
    string Alt,
    string Caption,
    bool Silent = false);

public sealed record AssetView(
    string Id,
    string State,
    string MediaType,
    long Length,
    string Sha256,
    int? Width,
    int? Height,
    string Alt,
    string Caption,
    string Url,
    bool Silent = false);
