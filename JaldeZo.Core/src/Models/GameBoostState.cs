/*
 * Immutable flags recording which boost steps took effect, with a combined check for a full boost.
 */
namespace JaldeZo.Core.Models;

public record GameBoostState
{
    public bool TimerResolutionAdjusted { get; init; }
    public bool PowerPlanApplied { get; init; }
    public bool GameDvrDisabled { get; init; }
    public bool HagsEnabled { get; init; }
    public bool HighPerformanceGpuConfigured { get; init; }
    public bool PowerPlanSet => PowerPlanApplied;

    /// <summary>
    /// HighPerformanceGpuConfigured is left out, so this can be true while that flag is false.
    /// </summary>
    public bool IsFullyBoosted =>
        TimerResolutionAdjusted && PowerPlanApplied && GameDvrDisabled && HagsEnabled;
}
