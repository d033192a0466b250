/*
 * Immutable rollback records: AppliedTweak keeps a registry value's prior content, existence and
 * kind, and BoostState bundles a snapshot with everything still waiting to be restored.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

internal sealed record AppliedTweak(string KeyPath, string ValueName, object? PreviousValue, bool Existed, RegistryValueKind? Kind);

internal sealed record BoostState(
    SuperBoostGamerSnapshot Snapshot,
    IReadOnlyList<AppliedTweak> PendingRegistry,
    ProcessLassoSettings PreviousLassoSettings,
    bool LassoWasRunning,
    bool LassoPending,
    Guid PowerGuid,
    bool PowerPending,
    bool TimerPending,
    SuperBoostGamerResult ActivationResult,
    SuperBoostOriginalState? Original)
{
    public bool Recovered { get; init; }
    public IReadOnlyList<SuperBoostProcessState> PendingProcesses { get; init; } = [];
    /// <summary>
    /// True while any restore is outstanding; with both lists empty and all three flags false there
    /// is nothing left to roll back.
    /// </summary>
    public bool HasPending => PendingRegistry.Count > 0 || LassoPending || PowerPending || TimerPending || PendingProcesses.Count > 0;
}
