namespace Dalrivel.Contracts.Admin;

/// <summary>Reply for the analytics endpoint: page views, visitor-days, the pages, and the referrers that sent people in.</summary>
public sealed record AnalyticsSummary(
    int Days,
    DateOnly From,
    DateOnly Through,
    long PageViews,
    long VisitorDays,
    AnalyticsDay[] Daily,
    AnalyticsCount[] Pages,
    AnalyticsCount[] Referrers);

/// <summary>One day's totals. Visitors is visitor-days.</summary>
public sealed record AnalyticsDay(DateOnly Date, long PageViews, long Visitors);

/// <summary>A named bucket — a page path or a referrer host — with its page-view count.</summary>
public sealed record AnalyticsCount(string Name, long PageViews);
