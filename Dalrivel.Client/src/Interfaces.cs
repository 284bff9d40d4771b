/*
 * Declares client service contracts: paging a patch's release history, fetching one release
 * reference, resolving a release's download for a role, and recording an install under an
 * operation id.
 */
using Dalrivel.Contracts;

namespace Dalrivel.Client;

public interface IReleaseHistory
{
    Task<ReleasePage> PatchHistory(string patchId, string locale = "en", string? cursor = null, CancellationToken ct = default);
    Task<ReleaseReference> ReleaseReference(string releaseId, CancellationToken ct = default);
}
public interface IReleaseAvailability{ Task<DownloadResolution> Resolve(string releaseId, string role, CancellationToken ct = default); }
public interface IInstallStatistics
{
    Task RecordInstall(string releaseId, Guid operationId, CancellationToken ct = default);
}
