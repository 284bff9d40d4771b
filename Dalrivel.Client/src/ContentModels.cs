/*
 * Immutable records that describe presentation content: each block holds text and may add media
 * assets, a video, list items or feature entries.
 */
namespace Dalrivel.Client;

public sealed record ContentAsset(
    Uri Url,
    string MediaType,
    long Length,
    int Width,
    int Height,
    string Alt,
    string Caption,
    string? CaptionMarkdown = null);

/// <summary>
/// Record equality compares the array members by reference, so two blocks with equal contents in
/// separate arrays are not equal.
/// </summary>
public sealed record PresentationBlock(
    string Type,
    string Text,
    string? Title = null,
    ContentAsset[]? Assets = null,
    string[]? Items = null,
    FeatureEntry[]? Entries = null,
    double Divider = .5,
    string Fit = "contain",
    string Sizing = "default",
    ContentAsset? Video = null,
    string Playback = "controls",
    string? CaptionMarkdown = null);

public sealed record FeatureEntry(
    string Icon,
    string Title,
    string Description);
