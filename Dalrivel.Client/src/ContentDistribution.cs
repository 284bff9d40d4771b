using System.Collections;

namespace Dalrivel.Client;

/// <summary>
/// The origins that serve the same public files: the primary first, then its mirror, in that order
/// when enumerated, so a reader tries the mirror only after the primary.
/// </summary>
public sealed record ContentDistribution<T>(T Primary, T Mirror) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator()
    {
        yield return Primary;
        yield return Mirror;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
