namespace Dalrivel.Core;

/// <summary>
/// Decides whether an asset pack can go into a game folder: it needs one of the game's own
/// patches installed there first.
/// </summary>
public static class AssetPackPrerequisite
{
    /// <summary>
    /// The folder must exist and hold a supported build, and its base receipt must be an
    /// installed release of this game's patches. A receipt in any other state, or a pack whose
    /// game names no patches, blocks it.
    /// </summary>
    public static AssetPackPrerequisiteState Assess(GameInstall? game, Receipt? baseReceipt, IReadOnlyCollection<string>? patchIds)
    {
        if (game is null || game.Missing || !Directory.Exists(game.Folder)) return AssetPackPrerequisiteState.LocateGame;
        if (!game.Supported) return AssetPackPrerequisiteState.UnsupportedGame;
        if (patchIds is not { Count: > 0 }) return AssetPackPrerequisiteState.Blocked;
        if (baseReceipt is null) return AssetPackPrerequisiteState.InstallPatch;
        if (baseReceipt.State != "Installed" || baseReceipt.GameId != game.GameId) return AssetPackPrerequisiteState.Blocked;
        return baseReceipt.PatchId is not null && patchIds.Contains(baseReceipt.PatchId)
            ? AssetPackPrerequisiteState.Ready : AssetPackPrerequisiteState.InstallPatch;
    }
}
