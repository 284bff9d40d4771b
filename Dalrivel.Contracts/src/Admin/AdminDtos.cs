/*
 * Admin JSON payloads: an editable page draft, its stored view with revisions, a session carrying
 * a CSRF token, and the owner login request.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts.Admin;

/// <summary>
/// Unknown JSON properties make deserialization fail; a default Thumbnail, null EntryRevision or
/// false SharedLayout is left out when writing.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PageDraft(
    string Kind,
    string Slug,
    string Status,
    string[] Labels,
    string GameId,
    Dictionary<string, LocalizedPage> Languages,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    JsonElement Thumbnail = default,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? EntryRevision = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool SharedLayout = false);

public sealed record DraftView(
    string Id,
    string Revision,
    PageDraft Document,
    string PublishedRevision,
    DateTimeOffset UpdatedAt);

public sealed record SessionView(string Name, string CsrfToken, string[] Languages);

/// <summary>
/// Extra login fields are rejected; an omitted Remember stays false.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record OwnerLogin(string Password, string Code, bool Remember = false);

public sealed record OwnerCsrf(string CsrfToken);
