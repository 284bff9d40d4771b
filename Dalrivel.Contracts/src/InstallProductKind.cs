namespace Dalrivel.Contracts;

/// <summary>Which update package is being applied.</summary>
public enum InstallProductKind
{
    /// <summary>The program.</summary>
    Patch,

    /// <summary>Art and other non-code content.</summary>
    AssetPack,
}
