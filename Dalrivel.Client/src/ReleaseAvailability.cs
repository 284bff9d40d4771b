/*
 * Checks a resolved download against the authenticated release descriptor and returns the private
 * transfer grant, if any, for one artifact role.
 */
using Dalrivel.Contracts;

namespace Dalrivel.Client;

public static class ReleaseAvailability
{
    public static async Task<ArtifactTransferGrant?> RequireAvailable(this IReleaseAvailability service,
        ReleaseDescriptor descriptor, string role, CancellationToken ct)
    {
        // Single throws unless exactly one artifact carries this role.
        var expected = descriptor.Artifacts.Single(a => a.Role == role).Target;
        var resolution = await service.Resolve(descriptor.ReleaseId, role, ct); ReleaseDocuments.Validate(resolution.Target);
        ReleaseDocuments.Require(resolution.ReleaseId == descriptor.ReleaseId && resolution.Role == role && resolution.Target == expected,
            "Download availability differs from the authenticated release");
        ReleaseDocuments.Require(resolution.Transfer is null || role == "patch", "Unexpected private transfer for this artifact role");
        // A patch must arrive with a transfer when the release requires private patch transfers;
        // the previous check already bars transfers for other roles.
        ReleaseDocuments.Require(!descriptor.RequiredCapabilities.Contains("private-patch-transfers-v1") || role != "patch" || resolution.Transfer is not null,
            "Private patch transfer unavailable; refresh the download");
        // The grant is checked against the current UTC time; null means a plain download.
        resolution.Transfer?.Validate(DateTimeOffset.UtcNow);
        return resolution.Transfer;
    }
}
