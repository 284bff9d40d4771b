/*
 * Contract for a runtime package that exposes its release descriptor and opens streams by path.
 */
namespace Dalrivel.Core;

public interface IRuntimePackage
{
	Dalrivel.Contracts.ReleaseDescriptor Release { get; }
	Stream Open(string path);
}
