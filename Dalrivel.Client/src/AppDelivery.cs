using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Client;

/// <summary>
/// Prepares an offered app release: its "update" artifact is downloaded, checked against the
/// signed release and written into its own runtime slot.
/// </summary>
public sealed class AppDelivery(ReleaseCatalogClient catalog, ArtifactTransfer transfer, IReleaseAvailability availability)
{
    public async Task<PreparedRuntime> Prepare(RuntimeSlots slots, string releaseId, IProgress<TransferProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        var selected = await catalog.SelectApp(releaseId, cancellation)
            ?? throw new InvalidDataException("No app release is offered");
        var grant = await ReleaseAvailability.RequireAvailable(availability, selected.Descriptor, "update", cancellation);
        var artifact = await transfer.Download(selected.Descriptor.Artifacts.Single(a => a.Role == "update").Target, cancellation, progress, grant);
        using var archive = await VerifiedRuntimeArchive.Open(artifact.Path, selected, cancellation);
        return await slots.Prepare(archive, cancellation);
    }
}
