/*
 * Response shapes for published content: article summaries and details, cursor-paged lists stamped
 * with a generation, and an error body.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts;

/// <summary>
/// GameId and Thumbnail are left out of serialized JSON when null, rather than written as null.
/// </summary>
public sealed record ArticleSummary(string ArticleId, string Slug, string Title, string Summary, DateTimeOffset PublishedAt, LocaleInfo Locale, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GameId = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Thumbnail = null);
public sealed record ArticleDetail(ArticleSummary Article, ContentDocument Content);
public sealed record ContentPage<T>(long Generation, T[] Items, string? NextCursor);
public sealed record ApiProblem(string Type, string Title, int Status, string Code, string? Detail, string RequestId);
