/*
 * Contract for game-boost tuning. Enabling, restoring and reading each return a GameBoostState.
 * The separate power plan, Game DVR and HAGS steps report only a bool.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IGameBoosterService
{
    Task<GameBoostState> EnableGameBoostAsync(CancellationToken cancellationToken = default);
    Task<GameBoostState> RestoreDefaultStateAsync(CancellationToken cancellationToken = default);
    Task<GameBoostState> GetCurrentStateAsync(CancellationToken cancellationToken = default);
    Task<bool> ApplyUltimatePerformancePlanAsync(CancellationToken cancellationToken = default);
    Task<bool> DisableGameDvrAsync(CancellationToken cancellationToken = default);
    Task<bool> EnableHagsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The only synchronous member; enable switches the setting on or off.
    /// </summary>
    bool SetTimerResolution(bool enable);
}
