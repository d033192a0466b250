namespace JaldeZo.Core.Models;

/// <summary>
/// Configuration for the SuperBoost Gamer feature.
/// Represents which aggressive gaming tweaks to apply
/// and how they target the active game process.
/// </summary>
public sealed record SuperBoostGamerOptions(
    bool SetTimerResolution05ms = true,
    bool UnparkAllCores = true,
    bool BoostActiveGameProcess = true,
    bool ApplyNetworkGamingTweaks = true,
    bool ForceWindowsGameMode = true,
    bool DisableGameBarDvr = true,
    bool PurgeStandbyList = true,
    bool CreateSafetyNetSnapshot = true)
{
    /// <summary>
    /// Known game executable names to target for process priority boost.
    /// </summary>
    public IReadOnlyList<string> GameProcessNames { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Result of a SuperBoost Gamer run.
/// </summary>
public sealed record SuperBoostGamerResult(
    bool Success,
    string Message,
    int AppliedCount,
    string? RollbackSnapshotId,
    double TimerResolutionApplied,
    int CoresUnparked,
    long StandbyMemoryFreedBytes)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate Steps even when a run
    /// records no per-step results.
    /// </summary>
    public IReadOnlyList<SuperBoostStepResult> Steps { get; init; } = Array.Empty<SuperBoostStepResult>();
    /// <summary>
    /// Null when no rollback report was produced for the run; callers must check before reading it.
    /// </summary>
    public SuperBoostRollbackReport? Rollback { get; init; }
}

/// <summary>
/// Safety net snapshot created before a SuperBoost Gamer run.
/// Records the original power plan, timer resolution, and network settings
/// so they can be restored if anything goes wrong.
/// </summary>
public sealed record SuperBoostGamerSnapshot(
    string SnapshotId,
    DateTime CreatedAt,
    Guid OriginalPowerPlanGuid,
    uint OriginalTimerResolution,
    bool StandbyMemoryFreed,
    bool NetworkTweaksModified);
