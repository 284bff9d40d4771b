/*
 * Stores the slots, host and log passed to its primary constructor.
 */
namespace Dalrivel.Core;

public sealed class RuntimeLaunch(RuntimeSlots slots, IRuntimeHost host, AppLog log)
{
    private RuntimeSlots slots = slots;
    private IRuntimeHost host = host;
    private AppLog log = log;
}
