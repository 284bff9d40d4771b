namespace Dalrivel.Core;

/// <summary>
/// Carries a key plus format arguments rather than finished text, so the message can be resolved
/// for display elsewhere.
/// </summary>
public sealed class UserFacingException : IOException
{
    public string Key { get; }

    public object[] Arguments { get; }
}
