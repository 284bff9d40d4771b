/*
 * Immutable record of one audit entry: actor, action, resource, operation and time.
 */
namespace Dalrivel.Contracts.Admin;

public sealed record AuditView(
    long Id,
    DateTimeOffset At,
    string Actor,
    string Action,
    string ResourceId,
    string OperationId);
