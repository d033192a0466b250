using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Game configuration optimizer — detects engine types and provides
/// revertible per-game config file optimizations.
/// </summary>
public interface IGameConfigOptimizer
{
    /// <summary>Auto-detect the game engine from the install directory.</summary>
    Task<GameEngineType> DetectEngineTypeAsync(string gameInstallPath, CancellationToken ct = default);

    /// <summary>Analyze a game's config files and return proposed tweaks without modifying anything.</summary>
    Task<IReadOnlyList<GameConfigTweakDefinition>> AnalyzeOptimizationsAsync(
        string gameId,
        string gameInstallPath,
        CancellationToken ct = default);

    /// <summary>Apply a list of config tweaks.</summary>
    Task<int> ApplyOptimizationsAsync(
        string gameId,
        string gameInstallPath,
        IReadOnlyList<GameConfigTweakDefinition> tweaks,
        CancellationToken ct = default);

    /// <summary>Restore the most recent backup of the game's config files.</summary>
    Task<bool> RollbackOptimizationsAsync(
        string gameId,
        string gameInstallPath,
        CancellationToken ct = default);
}
