/*
 * Gathers the mutable state of one Super Boost activation: the ordered step results, a registry
 * journal built on the given accessor, values captured before anything changed, counters, and
 * per-subsystem flags marking what was modified.
 */
using System;
using System.Collections.Generic;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

internal sealed class ActivationContext
{
    private readonly List<SuperBoostStepResult> _steps = new();

    public ActivationContext(string snapshotId, IRegistryAccessor registry)
    {
        SnapshotId = snapshotId;
        Journal = new RegistryTweakJournal(registry);
    }

    public string SnapshotId { get; }
    public RegistryTweakJournal Journal { get; }
    /// <summary>
    /// Exposed read-only, so steps can only be added through Ok and Fail.
    /// </summary>
    public IReadOnlyList<SuperBoostStepResult> Steps => _steps;
    public ProcessLassoSettings PreviousLasso { get; set; } = new();
    public bool PreviousLassoRunning { get; set; }
    public Guid OriginalPowerGuid { get; set; }
    public PowerProfileType OriginalPowerType { get; set; } = PowerProfileType.Balanced;
    public bool PowerKnown { get; set; }
    public uint OriginalTimerResolution { get; set; }
    public int AppliedCount { get; private set; }
    public double TimerApplied { get; set; }
    public int CoresUnparked { get; set; }
    public long StandbyFreedBytes { get; set; }
    public bool StandbyPurged { get; set; }

    public bool NetworkModified { get; set; }
    public bool LassoModified { get; set; }
    public bool PowerModified { get; set; }
    public bool TimerModified { get; set; }

    /// <summary>
    /// Success is recorded and counted together, so AppliedCount always equals the number of
    /// successful entries in Steps; Fail adds a step without touching the count.
    /// </summary>
    public void Ok(string step) { _steps.Add(new SuperBoostStepResult(step, true)); AppliedCount++; }
    public void Fail(string step, string error) => _steps.Add(new SuperBoostStepResult(step, false, error));
}
