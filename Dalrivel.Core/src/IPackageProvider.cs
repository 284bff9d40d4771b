/*
 * Contract for a source that exposes a catalog and opens streams by relative path.
 */
namespace Dalrivel.Core;

public interface IPackageProvider
{
	Catalog Catalog { get; }
	Stream Open(string relativePath);
}
