namespace Dalrivel.Contracts;

/// <summary>
/// What makes a patch release an optional asset pack: its localized title, description and
/// install instructions. An asset pack only adds data, never code or configuration.
/// </summary>
public sealed record AssetPackInfo(
    Dictionary<string, string> Title,
    Dictionary<string, string>? Description = null,
    Dictionary<string, string>? Instructions = null)
{
    /// <summary>
    /// Files that hold pack archive data, which readers without "moggapack-data-v1" can't use.
    /// </summary>
    public const string ArchiveExtension = ".moggapack";

    /// <summary>
    /// The texts are bounded and the inventory is not empty and holds immutable files only.
    /// </summary>
    public void Validate(IEnumerable<ManifestFile> files)
    {
        ReleaseDocuments.Require(ReleaseDocuments.Localized(Title)
            && (Description is null || ReleaseDocuments.Localized(Description))
            && (Instructions is null || ReleaseDocuments.Localized(Instructions)), "Invalid asset pack text");
        var list = files.ToList();
        ReleaseDocuments.Require(list.Count > 0 && list.All(f => f is { Kind: "immutable" }), "Asset packs may only add immutable files");
    }

    /// <summary>
    /// Whether the inventory holds pack archive data.
    /// </summary>
    public static bool ContainsArchive(IEnumerable<ManifestFile> files)
        => files.Any(f => f.Path.EndsWith(ArchiveExtension, StringComparison.OrdinalIgnoreCase));
}
