/*
 * A disposable handle to a started runtime that reports only whether it has exited.
 */
namespace Dalrivel.Core;

public interface IRuntimeSession : IDisposable
{
	bool HasExited { get; }
}
