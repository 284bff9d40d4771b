namespace Dalrivel.Core;

/// <summary>Steam library roots and the game installs found under them.</summary>
public record LibraryState(List<string> Roots, List<GameInstall> Games);
