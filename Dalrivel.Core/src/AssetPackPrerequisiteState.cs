/*
 * Lists the five states an asset-pack prerequisite check can report.
 */
namespace Dalrivel.Core;

public enum AssetPackPrerequisiteState { LocateGame, UnsupportedGame, InstallPatch, Ready, Blocked }
