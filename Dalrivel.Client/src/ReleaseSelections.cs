using System.Globalization;
using System.Text.Json;
using Dalrivel.Contracts;

namespace Dalrivel.Client;

/// <summary>
/// A patch release chosen from a fresh signed catalog, with every document bound to its offer.
/// </summary>
public sealed record SelectedPatchRelease(
    CatalogGameDefinition Game,
    ReleaseDescriptor Descriptor,
    ModSettingsSchema Settings,
    string DescriptorSha256,
    PatchImportManifest? Manifest);

/// <summary>
/// The app release offered by a fresh signed catalog.
/// </summary>
public sealed record SelectedAppRelease(ReleaseDescriptor Descriptor);

/// <summary>
/// The optional asset catalog of a generation: the main catalog again, plus the asset-pack offers
/// of its games.
/// </summary>
public static class AssetCatalog
{
    public static string Target(long generation) =>
        "catalog/assets-" + generation.ToString(CultureInfo.InvariantCulture) + ".json";

    public static void Validate(CatalogSnapshot catalog, CatalogSnapshot assets)
    {
        ReleaseDocuments.Validate(assets);
        ReleaseDocuments.Require(assets.Generation == catalog.Generation && assets.PublishedAt == catalog.PublishedAt,
            "Asset catalog generation differs from the catalog");
        // Games are compared as serialised JSON, since their arrays make record equality a
        // reference comparison.
        ReleaseDocuments.Require(JsonElement.DeepEquals(JsonSerializer.SerializeToElement(assets.Games, PatchImportManifest.Json),
            JsonSerializer.SerializeToElement(catalog.Games, PatchImportManifest.Json)) &&
            catalog.Offers.All(assets.Offers.Contains), "Asset catalog changes the main catalog");
        var assetPacks = catalog.Games.SelectMany(g => g.AssetPackIds ?? []).ToHashSet(StringComparer.Ordinal);
        ReleaseDocuments.Require(assets.Offers.Except(catalog.Offers).All(o => o.Kind == "patch" && assetPacks.Contains(o.ProductId)),
            "Asset catalog adds an offer that is not an asset pack");
    }
}
