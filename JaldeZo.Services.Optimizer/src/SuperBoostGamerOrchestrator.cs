/*
 * Runs a one-click gaming boost as a chain of system changes and remembers what each change
 * replaced so it can be undone. Activation checks the PRO licence, captures the current power
 * plan, timer resolution and process-priority engine settings, applies the selected steps, and
 * then commits the result into a single `BoostState`. If activation throws, the same state is
 * built from what was applied so far and handed to `SuperBoostRollbackExecutor`. That executor is
 * also used for deactivation. Whatever it cannot revert stays as the active state and, when a
 * state store is supplied, is persisted so a later session can recover and retry it. The public
 * operations run one at a time behind `_gate`, and the saved state is loaded lazily on the first
 * one.
 */
using System.Diagnostics;
using System.Globalization;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Implementación del modo "Super Boost Gamer 1-Clic" (PRO).
/// Aplica optimizaciones en cadena y registra el estado original de cada
/// cambio para revertirlo ante un fallo de la activación o en la
/// desactivación. Aloja la verificación de licencia, la activación y la
/// persistencia, y delega la reversión a
/// <see cref="SuperBoostRollbackExecutor"/>. La identidad del proceso tocado
/// (<see cref="BoostedProcessIdentity"/>) la resuelve
/// <see cref="IBoostedProcessGateway"/>.
/// </summary>
public sealed class SuperBoostGamerOrchestrator : ISuperBoostGamerOrchestrator
{
    /// <summary>
    /// 1024 × 1024; used to turn a megabyte count into bytes when the memory cleaner reports no
    /// byte figure for the standby purge.
    /// </summary>
    private const long BytesPerMb = 1048576L;
    private const string Tcpip = "HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters";
    /// <summary>
    /// Parent key whose subkeys are enumerated one by one so that the per-interface TCP values can
    /// be written.
    /// </summary>
    private const string TcpipInterfaces = Tcpip + "\\Interfaces";
    private const string SystemProfile = "HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile";
    /// <summary>
    /// Base licence message; `CheckProLicenseAsync` appends a reason when the licence service is
    /// missing or its check throws.
    /// </summary>
    private const string ProLicenseRequired = "Super Boost Gamer es una función PRO: se requiere una licencia PRO activa.";

    private readonly ISafetyNetService _safetyNet;
    private readonly IPowerPlanService _powerPlan;
    private readonly IProcessLassoEngine _lassoEngine;
    private readonly IRegistryAccessor _registry;
    private readonly IMemoryCleanerService? _memoryCleaner;
    private readonly IProcessRunner? _processRunner;
    private readonly ITimerResolutionManager? _timerManager;
    private readonly IFileSystemAccessor? _fileSystem;
    private readonly IAppLicenseService? _license;
    /// <summary>
    /// Built from the same registry, power, process-engine, timer and process-gateway instances
    /// this class uses, so rollback acts on exactly what activation changed.
    /// </summary>
    private readonly SuperBoostRollbackExecutor _rollback;
    /// <summary>
    /// Null when no state store was supplied. Every persistence, tracking and recovery path then
    /// becomes a no-op, and the process-engine event is never subscribed.
    /// </summary>
    private readonly SuperBoostStatePersister? _persister;
    private readonly IBoostedProcessGateway _processGateway;
    /// <summary>
    /// Single-slot lock that serialises recovery, activation and deactivation, so two callers can
    /// never apply or revert at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Estado del boost activo (reverso por entrada e indicadores); se accede
    // sosteniendo _gate.
    private BoostState? _state;
    /// <summary>
    /// Set once the persisted state has been consulted, or when there is nothing to consult, so
    /// loading happens at most once per instance.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True while `_state` came from a previous session rather than from an activation in this one.
    /// </summary>
    private bool _restored;
    /// <summary>
    /// Guards against attaching `OnForegroundBoostChanged` twice, or detaching a handler that was
    /// never attached.
    /// </summary>
    private bool _lassoSubscribed;
    /// <summary>
    /// Set only when a persisted state was found but could not be adopted; it explains why nothing
    /// was recovered.
    /// </summary>
    private string? _recoveryWarning;

    public SuperBoostGamerOrchestrator(
        ISafetyNetService safetyNet,
        IPowerPlanService powerPlan,
        IProcessLassoEngine lassoEngine,
        IRegistryAccessor registry,
        IMemoryCleanerService? memoryCleaner = null,
        IProcessRunner? processRunner = null,
        ITimerResolutionManager? timerManager = null,
        IFileSystemAccessor? fileSystem = null,
        IAppLicenseService? licenseService = null,
        ISuperBoostStateStore? stateStore = null,
        IBoostedProcessGateway? processGateway = null)
    {
        // Power, process-engine, registry and safety-net services are mandatory; every other
        // dependency is optional, and its step is reported as unavailable or skipped when it is
        // absent.
        _safetyNet = safetyNet ?? throw new ArgumentNullException(nameof(safetyNet));
        _powerPlan = powerPlan ?? throw new ArgumentNullException(nameof(powerPlan));
        _lassoEngine = lassoEngine ?? throw new ArgumentNullException(nameof(lassoEngine));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _memoryCleaner = memoryCleaner;
        _processRunner = processRunner;
        _timerManager = timerManager;
        _fileSystem = fileSystem;
        _license = licenseService;
        // When no gateway is injected, the Windows implementation is used, so process identity
        // lookups always have a provider.
        _processGateway = processGateway ?? new WindowsBoostedProcessGateway();
        _persister = stateStore is null ? null : new SuperBoostStatePersister(stateStore);
        _rollback = new SuperBoostRollbackExecutor(_registry, _powerPlan, _lassoEngine, _timerManager,
            _processGateway);
    }

    // Sin servicio de limpieza de RAM suministrado, la purga de la lista de
    // standby queda marcada como no disponible.
    public SuperBoostGamerOrchestrator(
        ISafetyNetService safetyNet,
        IPowerPlanService powerPlan,
        IProcessLassoEngine lassoEngine,
        IRegistryAccessor registry,
        IProcessRunner processRunner,
        ITimerResolutionManager? timerManager = null,
        IFileSystemAccessor? fileSystem = null,
        IAppLicenseService? licenseService = null,
        ISuperBoostStateStore? stateStore = null,
        IBoostedProcessGateway? processGateway = null)
        : this(safetyNet, powerPlan, lassoEngine, registry, null, processRunner,
            timerManager, fileSystem, licenseService, stateStore, processGateway)
    {
    }

    /// <summary>
    /// True for a fresh activation, for a state recovered from a previous session, and for a
    /// partially reverted state still awaiting retry.
    /// </summary>
    public bool IsSuperBoostActive => _state is not null;
    public SuperBoostGamerSnapshot? CurrentSnapshot => _state?.Snapshot;
    public SuperBoostOriginalState? OriginalState => _state?.Original;
    public SuperBoostRollbackReport? LastRollbackReport { get; private set; }
    public bool IsRestoredFromPreviousSession => _restored;
    public string? RecoveryWarning => _recoveryWarning;

    /// <summary>
    /// Forces the lazy load and reports whether a pending boost (recovered or left over) is now
    /// active.
    /// </summary>
    public async Task<bool> RecoverPendingAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureLoaded();
            return _state is not null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SuperBoostGamerResult> ActivateSuperBoostAsync(
        SuperBoostGamerOptions options,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Loading happens first so that a boost left by a previous session counts as active
            // and blocks a second activation.
            EnsureLoaded();
            if (_state is not null)
            {
                // Returns the stored activation result of the existing boost, which is still
                // successful, with only the message replaced.
                return _state.ActivationResult with
                {
                    Message = "El modo Super Boost Gamer ya se encuentra activo."
                };
            }

            var licenseError = await CheckProLicenseAsync(ct).ConfigureAwait(false);
            if (licenseError is not null)
            {
                return Failure(licenseError, Array.Empty<SuperBoostStepResult>(), null);
            }

            // This is the last point where cancellation ends the call without any change being
            // made. Later cancellation surfaces as an exception inside `ApplyStepsAsync` and
            // triggers rollback.
            ct.ThrowIfCancellationRequested();

            // Identifier formed as "SBG-", the UTC time down to the second, a dash, and a
            // 32-character hex GUID without dashes. Deactivation must present the same identifier.
            var ctx = new ActivationContext(
                $"SBG-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}", _registry);
            // Captured before any step runs; these values are what rollback restores.
            await CaptureOriginalStateAsync(ctx, ct).ConfigureAwait(false);

            try
            {
                await ApplyStepsAsync(options, ctx, ct).ConfigureAwait(false);
                return AfterCommit(Commit(ctx));
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation, reverts whatever was recorded so far
                // instead of leaving a half-applied boost.
                return await FailActivationAsync(ctx, ex).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> DeactivateSuperBoostAsync(string snapshotId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureLoaded();
            var active = _state;
            // A mismatched identifier is treated like "nothing active" and changes nothing.
            if (active is null || active.Snapshot.SnapshotId != snapshotId)
            {
                return false;
            }

            ct.ThrowIfCancellationRequested();
            var (report, remaining) = await _rollback.RunAsync(active, ct).ConfigureAwait(false);
            LastRollbackReport = report;
            // Anything the executor could not revert stays as the active state under the same
            // identifier, so a later call can retry it.
            ApplyRemaining(remaining);
            // False means some change remained in place; `LastRollbackReport` holds the details.
            return report.IsComplete;
        }
        finally
        {
            _gate.Release();
        }
    }

    // ------------------------------------------------------------------ activación.

    private async Task<string?> CheckProLicenseAsync(CancellationToken ct)
    {
        if (_license is null)
        {
            return ProLicenseRequired + " (servicio de licencias no disponible)";
        }

        try
        {
            var info = await _license.GetCurrentLicenseAsync(ct).ConfigureAwait(false);
            return info.IsActive ? null : ProLicenseRequired;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OptimizerTrace.Error(nameof(SuperBoostGamerOrchestrator), "No se pudo verificar la licencia", ex);
            return ProLicenseRequired + " No se pudo verificar la licencia: " + ex.Message;
        }
    }

    private async Task CaptureOriginalStateAsync(ActivationContext ctx, CancellationToken ct)
    {
        try
        {
            var current = await _powerPlan.GetCurrentProfileAsync(ct).ConfigureAwait(false);
            // The power plan counts as known only when it is both detected and its scheme GUID
            // parses; otherwise `ApplyPowerAsync` refuses to touch the plan.
            if (current.IsDetected && Guid.TryParse(current.SchemeGuid, out var schemeGuid))
            {
                ctx.OriginalPowerGuid = schemeGuid;
                ctx.OriginalPowerType = current.ProfileType;
                ctx.PowerKnown = true;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OptimizerTrace.Error(nameof(SuperBoostGamerOrchestrator),
                "No se pudo leer el plan de energia actual", ex);
        }

        // 0 stands for "no timer manager" and is stored as the original resolution in that case.
        ctx.OriginalTimerResolution = _timerManager?.QueryCurrentResolution100ns() ?? 0;
        ctx.PreviousLasso = _lassoEngine.CurrentSettings;
        ctx.PreviousLassoRunning = _lassoEngine.IsRunning;
    }

    /// <summary>
    /// Steps that cannot run call `ctx.Fail` and the chain continues; only thrown exceptions abort
    /// it. The restore point comes first so it is taken before any change.
    /// </summary>
    private async Task ApplyStepsAsync(SuperBoostGamerOptions options, ActivationContext ctx, CancellationToken ct)
    {
        if (options.CreateSafetyNetSnapshot)
        {
            await _safetyNet.CreateRestorePointAsync("Super Boost Gamer 1-Clic",
                RestorePointType.BeforeOptimization, ct).ConfigureAwait(false);
            ctx.Ok("safetynet");
        }

        if (options.SetTimerResolution05ms)
        {
            ApplyTimer(ctx);
        }

        if (options.UnparkAllCores)
        {
            await ApplyPowerAsync(ctx, ct).ConfigureAwait(false);
        }

        if (options.BoostActiveGameProcess)
        {
            ApplyLasso(options, ctx);
        }

        // Always called; each registry option inside checks its own flag.
        ApplyRegistryOptions(options, ctx);

        if (options.PurgeStandbyList)
        {
            await ApplyStandbyAsync(ctx, ct).ConfigureAwait(false);
        }
    }

    private void ApplyTimer(ActivationContext ctx)
    {
        if (_timerManager is null)
        {
            ctx.Fail("timer", "Gestor de temporizador no disponible.");
            return;
        }

        if (_timerManager.SetHighResolutionTimer(true))
        {
            // Records the requested 0.5 ms as applied; the actual resolution is not re-queried.
            ctx.TimerApplied = 0.5;
            ctx.TimerModified = true;
            ctx.Ok("timer");
            return;
        }

        ctx.Fail("timer", "NtSetTimerResolution rechazo la resolucion de 0.5 ms.");
    }

    private async Task ApplyPowerAsync(ActivationContext ctx, CancellationToken ct)
    {
        if (!ctx.PowerKnown)
        {
            ctx.Fail("power", "No se pudo determinar el plan de energia actual; no se modifica para poder restaurarlo.");
            return;
        }

        var applied = await _powerPlan.ApplyProfileAsync(PowerProfileType.UltimatePerformance, ct).ConfigureAwait(false);
        // Marked as modified whatever the return value, so rollback still reapplies the captured
        // plan after a reported failure.
        ctx.PowerModified = true;
        if (applied)
        {
            // Reports the logical processor count; the individual cores are not checked.
            ctx.CoresUnparked = Environment.ProcessorCount;
            ctx.Ok("power");
        }
        else
        {
            ctx.Fail("power", "No se pudo activar el plan de rendimiento maximo (powercfg).");
        }
    }

    private void ApplyLasso(SuperBoostGamerOptions options, ActivationContext ctx)
    {
        var previous = ctx.PreviousLasso;
        // Copies the captured settings and overrides only the boost fields. The game list from the
        // options replaces the existing one only when it is non-empty.
        var boosted = previous with
        {
            EnableForegroundBoost = true,
            ForegroundAffinity = CpuCoreAffinityType.PerformanceCores,
            BoostPriority = ProcessPriorityClass.High,
            GameProcessNames = options.GameProcessNames.Count > 0 ? options.GameProcessNames : previous.GameProcessNames
        };
        // Flagged before `UpdateSettings`, so that if it throws, rollback still restores the
        // captured settings and running state.
        ctx.LassoModified = true;
        _lassoEngine.UpdateSettings(boosted);
        // Monitoring is started only if it was not already running; `PreviousLassoRunning` tells
        // rollback whether to stop it again.
        if (!_lassoEngine.IsRunning)
        {
            _lassoEngine.StartMonitoring();
        }

        ctx.Ok("lasso");
    }

    private void ApplyRegistryOptions(SuperBoostGamerOptions options, ActivationContext ctx)
    {
        // Every write goes through the journal, which keeps whether each value existed and its
        // previous value; `BuildState` turns these into the restorable registry entries.
        var journal = ctx.Journal;
        if (options.ForceWindowsGameMode)
        {
            journal.Set("HKCU\\Software\\Microsoft\\GameBar", "AllowAutoGameMode", 1);
            ctx.Ok("gamemode");
        }

        if (options.DisableGameBarDvr)
        {
            journal.Set("HKCU\\System\\GameConfigStore", "GameDVR_Enabled", 0);
            journal.Set("HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "AppCaptureEnabled", 0);
            ctx.Ok("dvr");
        }

        if (options.ApplyNetworkGamingTweaks)
        {
            ApplyNetworkTweaks(ctx);
        }
    }

    private void ApplyNetworkTweaks(ActivationContext ctx)
    {
        var journal = ctx.Journal;
        journal.Set(SystemProfile, "NetworkThrottlingIndex", -1);
        journal.Set(SystemProfile, "SystemResponsiveness", 0);
        journal.Set(Tcpip, "TcpAckFrequency", 1);
        journal.Set(Tcpip, "TCPNoDelay", 1);
        // Set before the per-interface pass, so the four global writes above are already
        // journalled even if enumeration fails.
        ctx.NetworkModified = true;
        ApplyInterfaceTweaks(ctx);
        ctx.Ok("network");
    }

    private void ApplyInterfaceTweaks(ActivationContext ctx)
    {
        try
        {
            // A null subkey list is treated as no interfaces.
            foreach (var name in _registry.GetSubKeyNames(TcpipInterfaces) ?? Array.Empty<string>())
            {
                var key = TcpipInterfaces + "\\" + name;
                ctx.Journal.Set(key, "TcpAckFrequency", 1);
                ctx.Journal.Set(key, "TCPNoDelay", 1);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OptimizerTrace.Warn(nameof(SuperBoostGamerOrchestrator),
                "No se pudieron ajustar todas las interfaces TCP.", ex);
            ctx.Fail("network-interfaces", ex.Message);
        }
    }

    private async Task ApplyStandbyAsync(ActivationContext ctx, CancellationToken ct)
    {
        if (_memoryCleaner is null)
        {
            ctx.Fail("standby", "Servicio de limpieza de memoria no disponible; no se purga standby.");
            return;
        }

        // The two `true` arguments are passed positionally; their meaning is defined by the
        // cleaner service.
        var clean = await _memoryCleaner.CleanMemoryAsync(true, true, ct).ConfigureAwait(false);
        ctx.StandbyPurged = clean.StandbyListPurged;
        // When no byte count is reported, megabytes are converted; for example, 3 MB freed gives 3
        // × 1048576 = 3145728 bytes.
        ctx.StandbyFreedBytes = clean.StandbyFreedBytes ?? clean.MemoryFreedMb * BytesPerMb;
        if (clean.StandbyListPurged)
        {
            ctx.Ok("standby");
        }
        else
        {
            ctx.Fail("standby", clean.StandbyPurgeError ?? "La purga de la lista standby no se completo.");
        }
    }

    private SuperBoostGamerResult Commit(ActivationContext ctx)
    {
        // The snapshot records the original power GUID and timer resolution alongside the purge
        // and network flags.
        var snapshot = new SuperBoostGamerSnapshot(ctx.SnapshotId, DateTime.UtcNow, ctx.OriginalPowerGuid,
            ctx.OriginalTimerResolution, ctx.StandbyPurged, ctx.NetworkModified);
        // Freed bytes are reported only when the purge actually succeeded; otherwise the result
        // carries 0.
        var result = new SuperBoostGamerResult(true, "Modo Super Boost Gamer 1-Clic activado.", ctx.AppliedCount,
            ctx.SnapshotId, ctx.TimerApplied, ctx.CoresUnparked, ctx.StandbyPurged ? ctx.StandbyFreedBytes : 0L)
        {
            Steps = ctx.Steps.ToList()
        };
        // Setting `_state` is what makes the boost active and deactivatable.
        _state = BuildState(ctx, snapshot, result);
        return result;
    }

    private static BoostState BuildState(ActivationContext ctx, SuperBoostGamerSnapshot snapshot,
        SuperBoostGamerResult result)
    {
        // The persistable copy of the original state: captured power, timer and process-engine
        // values plus one entry per journalled registry write.
        var original = new SuperBoostOriginalState(
            snapshot.SnapshotId,
            snapshot.CreatedAt,
            ctx.OriginalPowerGuid,
            ctx.OriginalPowerType,
            ctx.OriginalTimerResolution,
            ctx.PreviousLassoRunning,
            ctx.PreviousLasso,
            ctx.Journal.Applied
                .Select(t => SuperBoostRegistryTweakState.Capture(t.KeyPath, t.ValueName, t.Existed, t.PreviousValue, t.Kind))
                .ToList());

        return new BoostState(
            snapshot,
            ctx.Journal.Applied.ToList(),
            ctx.PreviousLasso,
            ctx.PreviousLassoRunning,
            ctx.LassoModified,
            ctx.OriginalPowerGuid,
            ctx.PowerModified,
            ctx.TimerModified || ctx.PowerModified,
            result,
            original);
    }

    private async Task<SuperBoostGamerResult> FailActivationAsync(ActivationContext ctx, Exception cause)
    {
        OptimizerTrace.Error(nameof(SuperBoostGamerOrchestrator), "Fallo la activacion de Super Boost; revirtiendo", cause);
        var snapshot = new SuperBoostGamerSnapshot(ctx.SnapshotId, DateTime.UtcNow, ctx.OriginalPowerGuid,
            ctx.OriginalTimerResolution, false, ctx.NetworkModified);
        var partial = BuildState(ctx, snapshot, Failure(cause.Message, ctx.Steps, null));
        // Runs uncancellable so the revert is not cut short by the token that may have caused the
        // failure.
        var (report, remaining) = await _rollback.RunAsync(partial, CancellationToken.None).ConfigureAwait(false);
        LastRollbackReport = report;
        ApplyRemaining(remaining);
        return Failure(
            "Error durante la activación de Super Boost Gamer: " + cause.Message + ". " + report.Summary,
            ctx.Steps,
            report) with
        {
            RollbackSnapshotId = _state is null ? null : ctx.SnapshotId
        };
    }

    private static SuperBoostGamerResult Failure(string message, IReadOnlyList<SuperBoostStepResult> steps,
        SuperBoostRollbackReport? rollback)
    {
        // A failure reports no applied steps, no snapshot, no timer value, no cores and no freed
        // bytes; only the step list and the rollback report carry detail.
        return new SuperBoostGamerResult(false, message, 0, null, 0d, 0, 0L)
        {
            Steps = steps.ToList(),
            Rollback = rollback
        };
    }

    // ------------------------------------------------------------------ vista previa.

    public async Task<GameProfilePreview> PreviewProfileAsync(CancellationToken ct = default)
    {
        var plan = "No disponible";
        try
        {
            var current = await _powerPlan.GetCurrentProfileAsync(ct).ConfigureAwait(false);
            // Falls back to "No disponible" when the current plan is not detected or the read
            // throws; cancellation still propagates.
            plan = current.IsDetected ? current.Name : plan;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OptimizerTrace.Warn(nameof(SuperBoostGamerOrchestrator),
                "No se pudo leer el plan de energía para la vista previa", ex);
        }

        return SuperBoostChoices.BuildPreview(new SuperBoostCurrentValues(
            Registry: ReadRegistryText,
            PowerPlan: plan,
            Timer: ReadTimerText(),
            Lasso: ReadLassoText()));
    }

    // Lectura del registro; cualquier excepción cuenta como "No disponible"
    // sin abandonar la vista previa.
    private string ReadRegistryText(string key, string name)
    {
        try
        {
            var value = _registry.GetValue(key, name);
            // A missing value reads as "No definido"; other values are formatted with the
            // invariant culture.
            return value is null ? "No definido" : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "No definido";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "No disponible";
        }
    }

    private string ReadTimerText()
    {
        // Zero, including the case with no timer manager, shows as unavailable. For example, 5000
        // ticks of 100 ns become 5000 / 10000 = 0.5, formatted with the es-CO culture and suffixed
        // " ms".
        if ((_timerManager?.QueryCurrentResolution100ns() ?? 0) is var ticks && ticks != 0)
        {
            return (ticks / 10000d).ToString("0.0#", CultureInfo.GetCultureInfo("es-CO")) + " ms";
        }

        return "No disponible";
    }

    private string ReadLassoText()
    {
        // Only the foreground-boost flag is reported; affinity and priority values are not
        // inspected.
        return _lassoEngine.CurrentSettings.EnableForegroundBoost
            ? "Prioridad del juego ya elevada"
            : "Sin cambios de prioridad ni afinidad";
    }

    // ------------------------------------------------------------------ carga y
    // recuperación del estado de sesiones anteriores.

    private void EnsureLoaded()
    {
        if (_loaded || _persister is null)
        {
            // With no persister there is nothing to load, so the flag is simply latched.
            _loaded = true;
            return;
        }

        // Latched before `Load`, so the persisted state is read at most once per instance, even if
        // `Load` throws.
        _loaded = true;
        // A state already set in this session takes precedence over anything on disk.
        if (_state is not null)
        {
            return;
        }

        var loaded = _persister.Load();
        switch (loaded.Status)
        {
            case SuperBoostStateLoadStatus.NotFound:
                break;
            // A `Loaded` status with a null state fails this guard and falls to the default
            // branch, which is handled as a recovery problem.
            case SuperBoostStateLoadStatus.Loaded when loaded.State is { } persisted:
                AdoptRecovered(persisted);
                break;
            default:
                _recoveryWarning = DescribeRecoveryProblem(loaded);
                OptimizerTrace.Warn(nameof(SuperBoostGamerOrchestrator), _recoveryWarning);
                break;
        }
    }

    private void AdoptRecovered(SuperBoostPersistedState persisted)
    {
        // Converted back into the same `BoostState` shape that the rollback executor consumes.
        var recovered = SuperBoostStateMapper.ToBoostState(persisted);
        if (!recovered.HasPending)
        {
            // Persistió un estado en blanco: nada que recuperar ni que retomar.
            _persister?.Clear();
            return;
        }

        _state = recovered;
        _restored = true;
    }

    private static string DescribeRecoveryProblem(SuperBoostStateLoadResult loaded)
    {
        // Only `Untrusted` gets the "untrusted file" wording. Every other non-adoptable status,
        // including `Loaded` with no state, gets the "invalid, set aside" wording.
        var reason = loaded.Status == SuperBoostStateLoadStatus.Untrusted
            ? "No se pudo recuperar el estado de Super Boost de la sesion anterior: el archivo no es confiable."
            : "El estado de Super Boost de la sesion anterior era invalido y se aparto como *.corrupt-fecha; " +
              "es posible que el plan de energia o el registro sigan modificados.";
        return $"{reason} {loaded.Detail}";
    }

    /// <summary>
    /// Adopta el estado devuelto por el ejecutor de reversión: si quedó algo
    /// pendiente lo retoma y persiste para un reintento; si quedó en blanco
    /// borra el estado persistido y deja de observar procesos.
    /// </summary>
    private void ApplyRemaining(BoostState remaining)
    {
        _state = remaining.HasPending ? remaining : null;
        if (_state is null)
        {
            _restored = false;
            UnsubscribeFromLasso();
            _persister?.Clear();
            return;
        }

        if (!remaining.LassoPending)
        {
            // Solo pueden quedar pendientes entradas registradas: ya no hay
            // procesos que observar.
            _persister?.ClearTracked();
        }

        // Rewrites the saved state with only what is still pending, so a retry after a restart
        // reverts no more than necessary.
        _persister?.Save(remaining);
    }

    private SuperBoostGamerResult AfterCommit(SuperBoostGamerResult result)
    {
        // Without a persister the event subscription is skipped as well, so boosted processes are
        // not tracked.
        if (_persister is null || _state is null)
        {
            return result;
        }

        _restored = false;
        var saveError = _persister.Save(_state);
        // Subscribed even when saving failed, so process tracking still runs for this session.
        SubscribeToLasso();
        if (saveError is null)
        {
            return result;
        }

        OptimizerTrace.Error(nameof(SuperBoostGamerOrchestrator), $"No se pudo persistir el estado de Super Boost: {saveError}");
        // Activation stays successful; the persistence failure is added as a failed
        // "state-persist" step and a warning appended to the message.
        return result with
        {
            Steps = result.Steps.Append(new SuperBoostStepResult("state-persist", false, saveError)).ToList(),
            Message = $"{result.Message} Aviso: no se pudo guardar el estado para recuperarlo tras un cierre de la app ({saveError})."
        };
    }

    private void SubscribeToLasso()
    {
        if (_lassoSubscribed)
        {
            return;
        }

        _lassoEngine.ForegroundBoostChanged += OnForegroundBoostChanged;
        _lassoSubscribed = true;
    }

    private void UnsubscribeFromLasso()
    {
        if (!_lassoSubscribed)
        {
            return;
        }

        _lassoEngine.ForegroundBoostChanged -= OnForegroundBoostChanged;
        _lassoSubscribed = false;
    }

    /// <summary>
    /// Keeps the persisted list of boosted processes in step with the engine: a process leaving the
    /// boost is untracked, and a newly boosted one is recorded with what its restore needs.
    /// </summary>
    private void OnForegroundBoostChanged(object? sender, ForegroundBoostEventArgs e)
    {
        if (_persister is null)
        {
            return;
        }

        if (!e.IsBoosted)
        {
            _persister.Untrack(e.ProcessId);
            return;
        }

        // A null identity leaves the start time null; the validator below decides whether such a
        // record is kept.
        var identity = _processGateway.TryGetIdentity(e.ProcessId);
        var process = new SuperBoostProcessState(
            e.ProcessId,
            e.ProcessName,
            identity?.StartTimeUtc,
            e.PreviousPriority,
            AffinityToRestore(e.ProcessName));
        // Records that fail validation are silently dropped rather than persisted.
        if (SuperBoostStateValidator.IsValidProcess(process))
        {
            _persister.Track(process);
        }
    }

    /// <summary>
    /// Returns null when the engine leaves affinity unchanged or the process is not a game under
    /// the current settings. Otherwise it returns the mask the engine computes for `Unchanged`,
    /// which is what gets restored.
    /// </summary>
    private long? AffinityToRestore(string processName)
    {
        var settings = _lassoEngine.CurrentSettings;
        if (settings.ForegroundAffinity == CpuCoreAffinityType.Unchanged
            || !LassoGameFilter.IsGame(processName, settings))
        {
            return null;
        }

        return _lassoEngine.CalculateAffinityMask(CpuCoreAffinityType.Unchanged);
    }
}

/// <summary>
/// Identidad de un proceso que el boost pretende tocar: su nombre y la hora de
/// arranque (UTC), necesaria para no actuar sobre un PID reutilizado.
/// </summary>
public sealed record BoostedProcessIdentity(string Name, DateTime? StartTimeUtc);
