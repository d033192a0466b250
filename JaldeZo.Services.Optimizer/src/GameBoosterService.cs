/*
 * Turns a gaming mode on and off by combining a high-resolution timer, a power-plan switch and
 * registry edits to GameDVR and HAGS. Enabling runs four independent steps in a fixed order and
 * reports each one as a boolean, so a failed step does not stop the later ones. Every registry
 * write is first recorded in the rollback journal under one origin tag. Restoring then releases
 * the timer, rolls back everything journaled under that tag, activates the Balanced scheme by GUID
 * and reads the resulting state back. Cancellation is the only exception that the guarded steps
 * let escape; other failures are logged and turned into false.
 */
namespace JaldeZo.Services.Optimizer;

using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

/// <summary>
/// Modo Gamer: timer de alta resolución, plan Máximo rendimiento vía
/// IPowerPlanService, GameDVR desactivado y HAGS habilitado. La regla de
/// seguridad se cumple revirtiendo todo al salir del modo: plan regresa a
/// Equilibrado, timer se libera, claves GameDVR y HAGS se restauran desde el
/// rollback journal.
/// </summary>
public sealed class GameBoosterService : IGameBoosterService
{
    /// <summary>
    /// Recording and rollback must use the same tag, because RevertJournaledChangesAsync asks the
    /// journal for entries by this exact string.
    /// </summary>
    public const string JournalOrigin = "GameBooster";
    internal const string GraphicsDriversKey = @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    internal const string HagsValueName = "HwSchMode";
    /// <summary>
    /// This is the only value written for HAGS, and IsHagsEnabled treats only this exact int as
    /// enabled.
    /// </summary>
    private const int HagsEnabledValue = 2;

    /// <summary>
    /// Restoring activates this scheme by its GUID through SetActiveSchemeAsync, rather than
    /// through the profile-type call used when enabling.
    /// </summary>
    private static readonly Guid BalancedPlanGuid = PowerSchemes.Balanced;
    /// <summary>
    /// All three values are set to 0 when disabling. GetCurrentStateAsync checks only the first
    /// one, under GameConfigStore.
    /// </summary>
    internal static readonly (string Key, string Name)[] GameDvrValues =
    [
        (@"HKCU\System\GameConfigStore", "GameDVR_Enabled"),
        (@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled"),
        (@"HKLM\SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR"),
    ];

    private readonly IRegistryAccessor _registry;
    private readonly IPowerPlanService _powerPlan;
    private readonly IRollbackJournal _journal;
    private readonly ITimerResolutionManager _timerManager;

    public GameBoosterService(
        IRegistryAccessor registry,
        IPowerPlanService powerPlan,
        IRollbackJournal journal,
        ITimerResolutionManager? timerManager = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _powerPlan = powerPlan ?? throw new ArgumentNullException(nameof(powerPlan));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        // If no timer manager is passed, the Windows implementation is created here.
        _timerManager = timerManager ?? new WindowsTimerResolutionManager();
    }

    /// <summary>Activa el Modo Gamer revertible, voluntariamente y ante fallos parciales.</summary>
    public async Task<GameBoostState> EnableGameBoostAsync(CancellationToken cancellationToken = default)
    {
        // The timer step runs synchronously, outside any try block, and is never journaled; only
        // RestoreDefaultStateAsync turns it off again.
        var timerAdjusted = SetTimerResolution(true);
        var powerPlanApplied = await ApplyUltimatePerformancePlanAsync(cancellationToken).ConfigureAwait(false);
        var gameDvrDisabled = await DisableGameDvrAsync(cancellationToken).ConfigureAwait(false);
        var hagsEnabled = await EnableHagsAsync(cancellationToken).ConfigureAwait(false);

        // The flags report what each step returned during this call, not the re-read state.
        // HighPerformanceGpuConfigured is always false.
        return new GameBoostState
        {
            TimerResolutionAdjusted = timerAdjusted,
            PowerPlanApplied = powerPlanApplied,
            GameDvrDisabled = gameDvrDisabled,
            HagsEnabled = hagsEnabled,
            HighPerformanceGpuConfigured = false,
        };
    }

    /// <summary>
    /// Revierte todos los cambios del Modo Gamer: timer resolution, valores registrados
    /// en el journal con este origen (GameDVR/HAGS) y vuelve a dejar el plan Equilibrado.
    /// Regla de seguridad: revertir siempre, tanto voluntaria como involuntariamente.
    /// </summary>
    public async Task<GameBoostState> RestoreDefaultStateAsync(CancellationToken cancellationToken = default)
    {
        // Each step below logs its own failures, so the balanced plan is still activated even if
        // the journal rollback fails.
        SetTimerResolution(false);
        await RevertJournaledChangesAsync(cancellationToken).ConfigureAwait(false);
        await ActivateBalancedPlanAsync(cancellationToken).ConfigureAwait(false);
        // The returned state is read back from the system, so a step that silently failed during
        // restore shows up here as still active.
        return await GetCurrentStateAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<GameBoostState> GetCurrentStateAsync(CancellationToken cancellationToken = default)
    {
        // Only a stored int equal to 0 counts as disabled; a missing value or a value of another
        // type reads as false.
        var gameDvrDisabled = _registry.GetValue(GameDvrValues[0].Key, GameDvrValues[0].Name) is int dvr && dvr == 0;
        var performancePlanActive = await IsPerformancePlanActiveAsync(cancellationToken).ConfigureAwait(false);
        var hagsEnabled = IsHagsEnabled();
        var timerActive = _timerManager.IsHighResolutionActive;

        return new GameBoostState
        {
            TimerResolutionAdjusted = timerActive,
            PowerPlanApplied = performancePlanActive,
            GameDvrDisabled = gameDvrDisabled,
            HagsEnabled = hagsEnabled,
            HighPerformanceGpuConfigured = false,
        };
    }

    private async Task<bool> IsPerformancePlanActiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            var current = await _powerPlan.GetCurrentProfileAsync(cancellationToken).ConfigureAwait(false);
            // An undetected profile reads as false even when the call itself succeeds.
            return current.IsDetected && current.ProfileType == PowerProfileType.HighPerformance;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OptimizerTrace.Warn("GameBoosterService", "No se pudo leer el plan de energía activo.", ex);
            return false;
        }
    }

    /// <summary>Activa el plan de Máximo rendimiento; si falla, lo registra y devuelve false.</summary>
    public async Task<bool> ApplyUltimatePerformancePlanAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _powerPlan.ApplyProfileAsync(PowerProfileType.HighPerformance, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OptimizerTrace.Warn("GameBoosterService", "No se pudo activar el plan de Máximo rendimiento.", ex);
            return false;
        }
    }

    /// <summary>Desactiva GameDVR (revertible desde el journal).</summary>
    public async Task<bool> DisableGameDvrAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            foreach (var (key, name) in GameDvrValues)
            {
                // The snapshot is taken before the write and stamped with this service's origin.
                // This lets the rollback find the entry and restore whatever was there before.
                var entry = RegistrySnapshot.Capture(_registry, _journal.CurrentSessionId, key, name, 0) with { Origin = JournalOrigin };
                // The entry is recorded before the value is written, so no value is changed
                // without a journal entry. If any call throws, the loop stops there, and the
                // values already written stay in place but remain journaled.
                await _journal.RecordAsync(entry, cancellationToken).ConfigureAwait(false);
                _registry.SetValue(key, name, 0);
            }

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OptimizerTrace.Warn("GameBoosterService", "No se pudo desactivar GameDVR de forma reversible.", ex);
            return false;
        }
    }

    /// <summary>Habilita Hardware-accelerated GPU Scheduling (HAGS) si todavía no está activo.</summary>
    public async Task<bool> EnableHagsAsync(CancellationToken cancellationToken = default)
    {
        // When HAGS is already on, nothing is recorded, so a later restore has no entry and leaves
        // HAGS enabled.
        if (IsHagsEnabled())
        {
            return true;
        }

        try
        {
            var entry = RegistrySnapshot.Capture(_registry, _journal.CurrentSessionId, GraphicsDriversKey, HagsValueName, HagsEnabledValue) with { Origin = JournalOrigin };
            await _journal.RecordAsync(entry, cancellationToken).ConfigureAwait(false);
            _registry.SetValue(GraphicsDriversKey, HagsValueName, HagsEnabledValue);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OptimizerTrace.Warn("GameBoosterService", "No se pudo activar HAGS de forma reversible.", ex);
            return false;
        }
    }

    /// <summary>Activa o libera el timer de alta resolución vía <see cref="ITimerResolutionManager"/>.</summary>
    public bool SetTimerResolution(bool enable)
    {
        return _timerManager.SetHighResolutionTimer(enable);
    }

    private bool IsHagsEnabled()
    {
        return _registry.GetValue(GraphicsDriversKey, HagsValueName) is int hags && hags == HagsEnabledValue;
    }

    private async Task RevertJournaledChangesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Failures come back as per-entry results rather than exceptions. They are only
            // logged, so one value that cannot be restored does not block the others.
            var results = await _journal.RollbackOriginAsync(JournalOrigin, cancellationToken).ConfigureAwait(false);
            foreach (var result in results)
            {
                if (!result.Success)
                {
                    OptimizerTrace.Warn("GameBoosterService", $"No se pudo revertir {result.Entry.Name} en {result.Entry.Target}: {result.Message}");
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OptimizerTrace.Warn("GameBoosterService", "No se pudieron revertir los cambios journalizados del Modo Gamer.", ex);
        }
    }

    private async Task ActivateBalancedPlanAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A false result from the power-plan service is logged the same way as a thrown
            // exception, and restore carries on either way.
            if (!await _powerPlan.SetActiveSchemeAsync(BalancedPlanGuid, cancellationToken).ConfigureAwait(false))
            {
                OptimizerTrace.Warn("GameBoosterService", "No se pudo reactivar el plan Equilibrado.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OptimizerTrace.Warn("GameBoosterService", "No se pudo reactivar el plan Equilibrado.", ex);
        }
    }
}
