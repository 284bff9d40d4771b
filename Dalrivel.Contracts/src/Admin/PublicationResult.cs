/*
 * Immutable record pairing a generation number with a resource id and revision.
 */
namespace Dalrivel.Contracts.Admin;

public sealed record PublicationResult(long Generation, string ResourceId, string Revision);
