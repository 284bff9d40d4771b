/*
 * Immutable records grouping an API major version, feature and locale names, and size limits.
 */
namespace Dalrivel.Contracts;

public sealed record Capabilities(
    int ApiMajor,
    string[] Features,
    string[] Locales,
    ApiLimits Limits);

/// <summary>
/// The byte defaults work out to 5, 20 and 100 MiB.
/// </summary>
public sealed record ApiLimits(
    int PageSize = 100,
    int CatalogBytes = 5_242_880,
    int ReportZipBytes = 20_971_520,
    int ReportExpandedBytes = 104_857_600,
    int ReportFiles = 20);
