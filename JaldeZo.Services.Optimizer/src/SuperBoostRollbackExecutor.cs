/*
 * Undoes a Super Boost activation described by a BoostState and returns a report of every
 * attempted step plus a copy of the state that holds only what failed to restore. RunAsync
 * restores registry tweaks from last to first, then boosted processes, then the Process Lasso
 * settings, power plan and timer, each of those three only when flagged pending. Every restore
 * method catches failures other than cancellation, logs them and turns them into a failed step, so
 * one failure does not stop the rest. The returned state can be passed back to RunAsync to retry
 * what is left.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

internal sealed class SuperBoostRollbackExecutor
{
    private readonly IRegistryAccessor _registry;
    private readonly IPowerPlanService _powerPlan;
    private readonly IProcessLassoEngine _lasso;
    private readonly ITimerResolutionManager _timer;
    /// <summary>
    /// Optional; when null, every pending process restore is reported as failed and stays pending.
    /// </summary>
    private readonly IBoostedProcessGateway? _processes;

    public SuperBoostRollbackExecutor(IRegistryAccessor registry, IPowerPlanService powerPlan, IProcessLassoEngine lasso, ITimerResolutionManager timer, IBoostedProcessGateway? processes = null)
    {
        _registry = registry; _powerPlan = powerPlan; _lasso = lasso; _timer = timer; _processes = processes;
    }

    public async Task<(SuperBoostRollbackReport Report, BoostState Remaining)> RunAsync(BoostState state, CancellationToken ct)
    {
        var steps = new List<SuperBoostStepResult>();
        var failedRegistry = new List<AppliedTweak>();
        // Walks from last to first, so if one value appears twice the entry at the lower index is
        // written last and wins; Insert(0) keeps failures in list order, e.g. failures at indices
        // 3 and 1 come out as [1, 3].
        for (var i = state.PendingRegistry.Count - 1; i >= 0; i--)
        {
            var result = RestoreRegistry(state.PendingRegistry[i]);
            steps.Add(result);
            if (!result.Success) failedRegistry.Insert(0, state.PendingRegistry[i]);
        }

        var failedProcesses = RestoreProcesses(state, steps);

        // The && short-circuits: a step that was not pending is neither attempted nor recorded and
        // stays false; otherwise Record adds the result and returns true on failure, so the flag
        // stays set for a retry.
        var lassoFailed = state.LassoPending && Record(steps, RestoreLasso(state));
        var powerFailed = state.PowerPending && Record(steps, await RestorePowerAsync(state, ct).ConfigureAwait(false));
        var timerFailed = state.TimerPending && Record(steps, RestoreTimer());

        // Only the pending fields are replaced; the snapshot, saved originals and Recovered carry
        // over, so a retry works against the same targets.
        var remaining = state with { PendingRegistry = failedRegistry, PendingProcesses = failedProcesses, LassoPending = lassoFailed, PowerPending = powerFailed, TimerPending = timerFailed };
        return (new SuperBoostRollbackReport(steps), remaining);
    }

    private static bool Record(List<SuperBoostStepResult> steps, SuperBoostStepResult result) { steps.Add(result); return !result.Success; }

    private SuperBoostStepResult RestoreRegistry(AppliedTweak tweak)
    {
        var step = $"registry:{tweak.KeyPath}\\{tweak.ValueName}";
        try
        {
            // A value that existed is written back with its saved kind when known; an existing
            // value whose saved content is null takes the delete path instead.
            if (tweak.Existed && tweak.PreviousValue is not null)
            {
                if (tweak.Kind is { } kind) _registry.SetValue(tweak.KeyPath, tweak.ValueName, tweak.PreviousValue, kind);
                else _registry.SetValue(tweak.KeyPath, tweak.ValueName, tweak.PreviousValue);
                return new SuperBoostStepResult(step, true);
            }
            // El valor no existía antes: eliminarlo (deleting a missing value is also a success).
            return _registry.DeleteValue(tweak.KeyPath, tweak.ValueName) || _registry.GetValue(tweak.KeyPath, tweak.ValueName) is null
                ? new SuperBoostStepResult(step, true)
                : new SuperBoostStepResult(step, false, "No se pudo eliminar el valor creado por Super Boost.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { OptimizerTrace.Error("SuperBoostRollbackExecutor", $"Fallo al restaurar {step}", ex); return new SuperBoostStepResult(step, false, ex.Message); }
    }

    private SuperBoostStepResult RestoreLasso(BoostState state)
    {
        try
        {
            _lasso.UpdateSettings(state.PreviousLassoSettings);
            // Monitoring is stopped only if it was off before the boost; it is not started here if
            // it had been running.
            if (!state.LassoWasRunning && _lasso.IsRunning) _lasso.StopMonitoring();
            return new SuperBoostStepResult("lasso", true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { OptimizerTrace.Error("SuperBoostRollbackExecutor", "Fallo al restaurar Process Lasso", ex); return new SuperBoostStepResult("lasso", false, ex.Message); }
    }

    private async Task<SuperBoostStepResult> RestorePowerAsync(BoostState state, CancellationToken ct)
    {
        try
        {
            // A false return becomes a failed step; Recovered only changes the wording of the
            // message.
            var activated = await _powerPlan.SetActiveSchemeAsync(state.PowerGuid, ct).ConfigureAwait(false);
            if (activated) return new SuperBoostStepResult("power", true);
            // powercfg failed — possibly because the original plan no longer exists. No replacement
            // plan is guessed; the failure is reported instead.
            var reason = state.Recovered
                ? $"powercfg /setactive {state.PowerGuid:D} devolvio error (es posible que el plan de energia original ya no exista); no se activa otro plan."
                : $"powercfg /setactive {state.PowerGuid:D} devolvio error.";
            return new SuperBoostStepResult("power", false, reason);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { OptimizerTrace.Error("SuperBoostRollbackExecutor", "Fallo al restaurar el plan de energia", ex); return new SuperBoostStepResult("power", false, ex.Message); }
    }

    private SuperBoostStepResult RestoreTimer()
    {
        // A null timer manager counts as success; otherwise releasing the high-resolution request
        // must return true.
        try { return _timer is null || _timer.SetHighResolutionTimer(false) ? new SuperBoostStepResult("timer", true) : new SuperBoostStepResult("timer", false, "NtSetTimerResolution no pudo liberar la resolucion."); }
        catch (Exception ex) when (ex is not OperationCanceledException) { OptimizerTrace.Error("SuperBoostRollbackExecutor", "Fallo al restaurar el temporizador", ex); return new SuperBoostStepResult("timer", false, ex.Message); }
    }

    /// <summary>
    /// Processes are restored in list order, and failures keep that order.
    /// </summary>
    private List<SuperBoostProcessState> RestoreProcesses(BoostState state, List<SuperBoostStepResult> steps)
    {
        var failed = new List<SuperBoostProcessState>();
        foreach (var p in state.PendingProcesses)
        {
            var result = RestoreProcess(p);
            steps.Add(result);
            if (!result.Success) failed.Add(p);
        }
        return failed;
    }

    private SuperBoostStepResult RestoreProcess(SuperBoostProcessState p)
    {
        var step = $"process:{p.ProcessName}({p.ProcessId})";
        if (_processes is null) return new SuperBoostStepResult(step, false, "Acceso a procesos no disponible.");
        var identity = _processes.TryGetIdentity(p.ProcessId);
        // PID gone or reused by a different process → nothing to restore, and never touch the wrong one.
        if (identity is null || !IsSameProcess(p, identity)) return new SuperBoostStepResult(step, true);
        // Applies the saved priority and affinity mask to the verified PID; a false return keeps
        // the process pending.
        return _processes.TryRestore(p.ProcessId, p.OriginalPriority, p.OriginalAffinityMask) ? new SuperBoostStepResult(step, true) : new SuperBoostStepResult(step, false, "No se pudo restaurar la prioridad/afinidad del proceso.");
    }

    // The PID still maps to the exact process we boosted (same name + creation time) → safe to restore.
    private static bool IsSameProcess(SuperBoostProcessState saved, BoostedProcessIdentity live)
    {
        // Names compare case-insensitively with a trailing .exe removed, so "game.exe" matches
        // "Game".
        if (!string.Equals(StripExe(saved.ProcessName), StripExe(live.Name), StringComparison.OrdinalIgnoreCase)) return false;
        // When both start times exist, they must lie within two seconds of each other in either
        // direction, e.g. a 1.5 s gap matches and a 3 s gap does not.
        if (saved.StartTimeUtc is { } st && live.StartTimeUtc is { } lt) return (st - lt).Duration() <= TimeSpan.FromSeconds(2);
        return true; // no creation time available → fall back to name match only
    }

    /// <summary>
    /// Drops the last four characters only when the name ends in .exe, in any case.
    /// </summary>
    private static string StripExe(string name)
        => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
}
