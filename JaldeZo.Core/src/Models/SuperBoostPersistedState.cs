/*
 * Immutable records describe a saved boost session: the settings captured before boosting, which
 * of them still await restoring, and each touched process with its original priority and affinity,
 * tagged with a schema version.
 */
using System.Diagnostics;

namespace JaldeZo.Core.Models;

public sealed record SuperBoostOriginalState(
    string SnapshotId,
    DateTime CreatedAtUtc,
    Guid PowerSchemeGuid,
    PowerProfileType PowerProfileType,
    uint OriginalTimerResolution100ns,
    bool LassoWasRunning,
    ProcessLassoSettings? LassoSettings,
    IReadOnlyList<SuperBoostRegistryTweakState> RegistryTweaks);

public sealed record SuperBoostProcessState(
    int ProcessId,
    string ProcessName,
    DateTime? StartTimeUtc,
    ProcessPriorityClass OriginalPriority,
    long? OriginalAffinityMask);

public sealed record SuperBoostPersistedState(
    int SchemaVersion,
    DateTime SavedAtUtc,
    string AppVersion,
    string SnapshotId,
    SuperBoostOriginalState Original,
    IReadOnlyList<SuperBoostRegistryTweakState> PendingRegistry,
    bool LassoPending,
    bool PowerPending,
    bool TimerPending,
    IReadOnlyList<SuperBoostProcessState> Processes)
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// True when any registry tweak or process entry remains, or the Lasso or power flag is set;
    /// TimerPending is not consulted here.
    /// </summary>
    public bool HasPendingAfterRestart =>
        PendingRegistry.Any() ||
        LassoPending ||
        PowerPending ||
        Processes.Any();
}
