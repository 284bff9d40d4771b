/*
 * Opens an import container expecting entries "app.zip" and "setup.exe", validates its envelope,
 * then extracts both entries to the caller's paths and returns the hashes and lengths of the
 * container and each extracted file. If a later step throws, each file whose extraction had
 * already completed is deleted before the exception is rethrown.
 */
namespace Dalrivel.Contracts;
public sealed record DesktopAppImportInspection(DesktopAppImportEnvelope Envelope, string Sha256, long Length, string UpdateSha256, long UpdateLength, string InstallerSha256, long InstallerLength);
public static class DesktopAppImportArchive
{
    public static async Task<DesktopAppImportInspection> Inspect(string path, string updatePath, string installerPath, CancellationToken cancellation = default)
    {
        using var container = await DesktopImportContainer.Open(path, ["app.zip", "setup.exe"], cancellation, true);
        var envelope = await container.Envelope<DesktopAppImportEnvelope>(cancellation);
        // Validation runs before any extraction, so a rejected envelope writes no files.
        envelope.Validate();
        var updateCreated = false;
        var installerCreated = false;
        try
        {
            var update = await container.Extract("app.zip", updatePath, cancellation);
            // Each flag is set only after its Extract call returns.
            updateCreated = true; var installer = await container.Extract("setup.exe", installerPath, cancellation);
            installerCreated = true;
            return new DesktopAppImportInspection(envelope, container.Sha256, container.Length, update.Sha256, update.Length, installer.Sha256, installer.Length);
        }
        catch { if (updateCreated) File.Delete(updatePath); if (installerCreated) File.Delete(installerPath); throw; }
    }
}
