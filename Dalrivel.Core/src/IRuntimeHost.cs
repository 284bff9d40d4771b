/*
 * Declares a runtime host that can check, start and select a release for a runtime, plus a record
 * listing manifest files to remove under a root.
 */
using Dalrivel.Contracts;

namespace Dalrivel.Core;

public interface IRuntimeHost
{
    bool IsRunning(string installationRoot);
    IRuntimeSession Start(string executable, string healthOperation, ProductInstallLink installLink);

    void RuntimeSelected(string installationRoot, ReleaseDescriptor release) { }
}

public sealed record RuntimeRemovalPlan(
    int SchemaVersion,
    string OperationId,
    string Root,
    ManifestFile[] Files,
    DesktopCleanupPlan? Cleanup = null);
