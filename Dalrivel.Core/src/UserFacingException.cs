namespace Dalrivel.Core;

/// <summary>
/// Carries a key plus format arguments rather than finished text, so the message can be resolved
/// for display elsewhere.
/// </summary>
public sealed class UserFacingException(string key, params object[] arguments) : IOException(key)
{
    public string Key { get; } = key;

    public object[] Arguments { get; } = arguments;
}
