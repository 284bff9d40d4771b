/*
 * Checks whether the release catalog offers a newer app release than the runtime slots record, and
 * prepares a chosen release by handing it to an app delivery. Both methods work on the same slots
 * given to the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Client;

public sealed class ConnectedAppUpdates(ReleaseCatalogClient catalog, IReleaseAvailability availability, RuntimeSlots slots, Func<string> downloads, AppLog log)
{
    public RuntimeSlots Slots => slots;

    public async Task<ReleaseDescriptor?> Check(CancellationToken cancellation = default)
    {
        var pointer = slots.ReadPointer();

        // No update is offered while no release is current or an operation is still pending.
        if (pointer?.Current == null || pointer.PendingOperation != null)
        {
            return null;
        }

        var available = (await catalog.SelectApp(null, cancellation))?.Descriptor;
        // An offer needs a higher sequence and an id not listed as failed. For example, with
        // highest 7, an offer of 8 passes unless its id failed before.
        return available != null && available.ReleaseSequence > pointer.HighestSequence && !pointer.FailedReleases.Contains(available.ReleaseId)
            ? available
            : null;
    }

    public async Task<PreparedRuntime> Prepare(string releaseId, IProgress<TransferProgress>? progress = null, CancellationToken cancellation = default)
    {
        // App update archives are cached in the download folder's .app-updates, where download
        // storage and cleanup recognize them.
        using var transfer = DesktopEndpoints.CreateTransfer(Path.Combine(downloads(), ".app-updates"), log);
        // The transfer is disposed only after the awaited delivery completes.
        return await new AppDelivery(catalog, transfer, availability).Prepare(slots, releaseId, progress, cancellation);
    }
}
