/*
 * Backs the main performance tab: it applies power profiles through _power, drives the _lasso CPU
 * priority and affinity engine, cleans duplicate power plans through _cleanup and reacts to PRO
 * license changes from _pro. Engine events, command handlers and the timer all write lines into
 * one shared log buffer under _logLock and set _logDirty. A 250 ms timer and explicit flushes then
 * copy that buffer into LogText on the UI dispatcher. InitializeEngineAsync must run before engine
 * events are logged or periodic flushing starts, and it does its work only on the first call.
 * Dispose detaches every subscription, but stopping the engine is left to StopEngine.
 */
using System.Collections.Concurrent;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Collections;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// ViewModel de la pestaña principal de rendimiento. Gestiona los perfiles de energía, el motor
/// de afinidad dinámica de CPU (Process Lasso) y la licencia PRO, incluido su bloqueo funcional.
/// </summary>
public sealed class PowerViewModel : ViewModelBase, ITabViewModel, IDisposable
{
    /// <summary>
    /// Capacity handed to the CircularBuffer that holds log lines; LogText is built from whatever
    /// that buffer enumerates.
    /// </summary>
    private const int LogCapacity = 500;
    /// <summary>
    /// Longer messages are cut and end with "…", so one oversized exception message can't bloat
    /// LogText.
    /// </summary>
    private const int MaxLogLineLength = 1000;
    /// <summary>
    /// Period of the thread-pool timer that pushes pending lines to LogText, so a burst of engine
    /// events becomes one LogText update per tick rather than one per event.
    /// </summary>
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Toggle label while the engine runs; it is also the initial value, shown until
    /// InitializeEngineAsync decides otherwise.
    /// </summary>
    private const string EngineRunningText = "Detener Motor";
    /// <summary>
    /// Shown when the start-up license check fails, or when PRO is lost while the engine is
    /// stopped.
    /// </summary>
    private const string EngineLockedText = "Iniciar Motor (PRO)";

    private readonly IPowerPlanService _power;
    private readonly IPowerPlanCleanup _cleanup;
    private readonly IUserDialogs _dialogs;
    private readonly IProcessLassoEngine _lasso;
    private readonly IAppLicenseService _licenses;
    private readonly IProGate _pro;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Supplies the timestamp of each log line; a caller can pass a fixed clock, otherwise local
    /// time is used.
    /// </summary>
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// Written by engine event handlers, command handlers and the flush path; every access goes
    /// through _logLock.
    /// </summary>
    private readonly CircularBuffer<string> _log = new(LogCapacity);
    private readonly object _logLock = new();

    private EventHandler<ForegroundBoostEventArgs>? _foregroundHandler;
    private EventHandler<ProBalanceEventArgs>? _proBalanceHandler;
    private System.Threading.Timer? _flushTimer;
    /// <summary>
    /// Set by AppendLog and cleared by FlushLogCore; volatile because it is read outside the lock
    /// from timer, UI and engine threads.
    /// </summary>
    private volatile bool _logDirty;
    /// <summary>
    /// 0 until InitializeEngineAsync runs, then 1; swapped atomically so concurrent callers can't
    /// both subscribe and start a timer.
    /// </summary>
    private int _initState;
    /// <summary>
    /// Set only by Dispose; queued UI callbacks check it, so work posted before disposal does
    /// nothing afterwards.
    /// </summary>
    private bool _disposed;
    private bool _minimizeToTray;

    public PowerViewModel(IPowerPlanService power, IPowerPlanCleanup cleanup, IUserDialogs dialogs, IProcessLassoEngine lasso, IAppLicenseService licenses, IProGate pro, IUiDispatcher ui, IAppLogger logger, Func<DateTime>? clock = null)
        : base(logger, ui)
    {
        _power = power ?? throw new ArgumentNullException(nameof(power));
        _cleanup = cleanup ?? throw new ArgumentNullException(nameof(cleanup));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _lasso = lasso ?? throw new ArgumentNullException(nameof(lasso));
        _licenses = licenses ?? throw new ArgumentNullException(nameof(licenses));
        _pro = pro ?? throw new ArgumentNullException(nameof(pro));
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        _clock = clock ?? (() => DateTime.Now);
        // Removed again in Dispose; without that removal _pro would keep this view model
        // referenced.
        _pro.Changed += OnProChanged;

        // The profile type and label are captured in each lambda; the label feeds the log lines
        // and the balloon text, and the last argument is the error prefix.
        ApplyEcoModeCommand = CreateGuardedCommand(ct => RunExclusiveAsync(c => ApplyProfileAsync(PowerProfileType.Eco, "Modo Eco / Reuniones Silenciosas", c), "Error al aplicar Modo Eco:", ct));
        ApplyBalancedModeCommand = CreateGuardedCommand(ct => RunExclusiveAsync(c => ApplyProfileAsync(PowerProfileType.Balanced, "Modo Equilibrado Inteligente", c), "Error al aplicar Modo Equilibrado:", ct));
        ApplyGamerModeCommand = CreateGuardedCommand(ct => RunExclusiveAsync(ApplyGamerAsync, "Error al aplicar Modo Gamer:", ct));
        ToggleEngineCommand = CreateGuardedCommand(ct => RunExclusiveAsync(ToggleEngineAsync, "Error al alternar el motor:", ct));
        CleanDuplicatePlansCommand = CreateGuardedCommand(ct => RunExclusiveAsync(CleanDuplicatePlansAsync, "Error al limpiar planes duplicados:", ct));
        UnlockProCommand = CreateGuardedCommand(ct => RunExclusiveAsync(UnlockProAsync, "Error:", ct));
        // UpdateSettings is synchronous, so it is wrapped directly, without RunExclusiveAsync.
        UpdateSettingsCommand = CreateGuardedCommand(UpdateSettings);
    }

    /// <summary>Solicita al host mostrar una notificación emergente (balloon) del sistema.</summary>
    public event Action<string, string>? BalloonRequested;

    public IAsyncRelayCommand ApplyEcoModeCommand { get; }
    public IAsyncRelayCommand ApplyBalancedModeCommand { get; }
    public IAsyncRelayCommand ApplyGamerModeCommand { get; }
    public IAsyncRelayCommand ToggleEngineCommand { get; }
    public IAsyncRelayCommand CleanDuplicatePlansCommand { get; }
    public IAsyncRelayCommand UnlockProCommand { get; }
    public IRelayCommand UpdateSettingsCommand { get; }

    public string ActiveProfileBanner { get => _activeProfileBanner; private set => SetProperty(ref _activeProfileBanner, value); }
    private string _activeProfileBanner = "Perfil Activo: Detectando...";

    public string LogText { get => _logText; private set => SetProperty(ref _logText, value); }
    private string _logText = string.Empty;

    public string ToggleEngineText { get => _toggleEngineText; private set => SetProperty(ref _toggleEngineText, value); }
    private string _toggleEngineText = EngineRunningText;

    /// <summary>
    /// Only a change made outside ApplyIntelligence marks the value as customized; nothing in this
    /// class clears that mark, so later profile changes keep the user's choice.
    /// </summary>
    public bool ForegroundBoostEnabled { get => _foregroundBoostEnabled; set { if (SetProperty(ref _foregroundBoostEnabled, value) && !_applyingIntelligence) IsForegroundBoostCustomized = true; } }
    private bool _foregroundBoostEnabled = true;

    public bool IsForegroundBoostCustomized { get => _isForegroundBoostCustomized; private set => SetProperty(ref _isForegroundBoostCustomized, value); }
    private bool _isForegroundBoostCustomized;
    /// <summary>
    /// True only while ApplyIntelligence writes ForegroundBoostEnabled, so that write isn't
    /// mistaken for a user edit.
    /// </summary>
    private bool _applyingIntelligence;

    public bool ProBalanceEnabled { get => _proBalanceEnabled; set => SetProperty(ref _proBalanceEnabled, value); }
    private bool _proBalanceEnabled = true;

    public bool HybridAffinityEnabled { get => _hybridAffinityEnabled; set => SetProperty(ref _hybridAffinityEnabled, value); }
    private bool _hybridAffinityEnabled = true;

    public bool MinimizeToTray { get => _minimizeToTray; set => SetProperty(ref _minimizeToTray, value); }

    /// <summary>
    /// Read straight from _pro with no backing field, so OnProChanged raises its change
    /// notification by hand.
    /// </summary>
    public bool IsPro => _pro.IsPro;

    // ----- Inicialización del motor --------------------------------------------------------

    /// <summary>
    /// Inicializa el motor una única vez: se suscribe a sus eventos, arranca el volcado periódico
    /// del log y, si la licencia PRO lo permite, inicia el motor sincronizado con el perfil de energía.
    /// </summary>
    public async Task InitializeEngineAsync(CancellationToken cancellationToken)
    {
        // A disposed instance returns without marking itself initialized; otherwise only the call
        // that moves _initState from 0 to 1 continues, and every later call returns at once.
        if (_disposed || Interlocked.CompareExchange(ref _initState, 1, 0) != 0)
        {
            return;
        }

        // Hooked before the license check, so boost and throttle activity is logged whenever the
        // engine starts later, including from OnProChanged.
        SubscribeEngineEvents();
        // First tick after FlushInterval, then every FlushInterval; the callback runs on a pool
        // thread, which is why OnFlushTimer posts instead of flushing.
        _flushTimer = new System.Threading.Timer(_ => OnFlushTimer(), null, FlushInterval, FlushInterval);

        // Without the unlocked feature the engine isn't started; the button gets the locked label
        // and two explanatory lines are logged instead.
        if (await _licenses.IsFeatureUnlockedAsync(ProFeature.CpuAffinityEngine, cancellationToken).ConfigureAwait(false))
        {
            await StartEngineForProAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _ui.InvokeAsync(() =>
            {
                if (_disposed)
                {
                    return;
                }

                ToggleEngineText = EngineLockedText;
                AppendLog("Motor Afinidad CPU y Prioridad Dinámica en espera de licencia PRO. Modo Estándar activo.");
                AppendLog("Activa tu licencia PRO por 10 USD (≈ 40.000 COP) (pago único) para optimización continua de CPU en segundo plano.");
                // Flushed at once so the message appears without waiting for the first timer tick.
                FlushLogCore();
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Re-reads the profile on every call, so each activation resynchronizes banner, log and engine
    /// settings with the system state.
    /// </summary>
    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Read off the UI thread; only the result is applied inside InvokeAsync, where bound
            // properties may be set.
            PowerProfileInfo profile = await _power.GetCurrentProfileAsync(cancellationToken).ConfigureAwait(false);

            await _ui.InvokeAsync(() =>
            {
                if (_disposed)
                {
                    return;
                }

                ActiveProfileBanner = Banner(profile);
                AppendLog($"Estado de Energía: {profile.Name} (Min {profile.MinProcessorState}% / Max {profile.MaxProcessorState}%)");
                // Also pushes profile-derived settings to the engine, not only to the view.
                ApplyIntelligence(profile);
                FlushLogCore();
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates unchanged; any other failure is logged and shown in the
            // banner and log instead of escaping the activation.
            Logger.Warn("Error leyendo perfil de energía al activar", ex);
            await _ui.InvokeAsync(() =>
            {
                if (_disposed)
                {
                    return;
                }

                ActiveProfileBanner = "Error al leer perfil de energía";
                AppendLog($"Error de telemetría de energía: {ex.Message}");
                FlushLogCore();
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Detiene el motor de afinidad al cerrar la aplicación.</summary>
    public void StopEngine() => _lasso.StopMonitoring();

    // ----- Log con limitación de frecuencia (throttle) --------------------------------------

    /// <summary>Vuelca el log al ViewModel si hay cambios pendientes.</summary>
    public void FlushLog()
    {
        // Cheap exit for timer ticks and flush requests when nothing was added since the last
        // flush.
        if (!_logDirty)
        {
            return;
        }

        // When ShouldDispatchOnCurrentThread returns true the flush is posted through _ui, with
        // Logger for error reporting; otherwise it runs on the calling thread.
        if (ShouldDispatchOnCurrentThread())
        {
            _ui.Post(FlushLogCore, Logger);
        }
        else
        {
            FlushLogCore();
        }
    }

    /// <summary>
    /// Must run where LogText may be set; callers reach it through _ui.InvokeAsync, _ui.Post or
    /// FlushLog.
    /// </summary>
    private void FlushLogCore()
    {
        if (!_logDirty)
        {
            return;
        }

        // Cleared before the snapshot: a line added after this point either lands in this snapshot
        // or sets the flag again for the next flush, so no line is lost.
        _logDirty = false;
        string joined;
        lock (_logLock)
        {
            // Joined under the lock so no writer changes the buffer mid-enumeration; the trailing
            // newline also terminates the last line.
            joined = string.Join(Environment.NewLine, _log) + Environment.NewLine;
        }

        LogText = joined;
    }

    public void Dispose()
    {
        // Repeated calls return immediately.
        if (_disposed)
        {
            return;
        }

        // Set first so UI callbacks still queued see it and return.
        _disposed = true;
        _flushTimer?.Dispose();
        _flushTimer = null;
        _pro.Changed -= OnProChanged;
        // Engine monitoring keeps running here; StopEngine stops it separately.
        UnsubscribeEngineEvents();
        // Drops host subscribers so the host is neither referenced nor notified after disposal.
        BalloonRequested = null;
    }

    // ----- Implementación interna ----------------------------------------------------------

    private static string Banner(PowerProfileInfo profile) => $"Perfil Activo: {profile.Name} ({profile.MaxProcessorState}% CPU Max)";

    /// <summary>
    /// Handlers are kept in fields so UnsubscribeEngineEvents can remove the same delegate
    /// instances.
    /// </summary>
    private void SubscribeEngineEvents()
    {
        _foregroundHandler = (_, ev) =>
        {
            string action = ev.IsBoosted ? $"Boost Prioridad {ev.NewPriority}" : "Prioridad Normal Restaurada";
            // Only buffers the line: these handlers may run on engine threads, so bound properties
            // are left to the timer flush.
            AppendLog($"{action} -> {ev.ProcessName} (PID {ev.ProcessId}) [{ev.PreviousPriority} -> {ev.NewPriority}]");
        };
        _proBalanceHandler = (_, ev) =>
        {
            string action = ev.IsThrottled ? "ProBalance Throttling" : "ProBalance Restaurado";
            AppendLog($"{action} -> {ev.ProcessName} (PID {ev.ProcessId}, CPU {ev.CpuPercent:F1}%) -> {ev.NewPriority}");
        };

        _lasso.ForegroundBoostChanged += _foregroundHandler;
        _lasso.ProBalanceChanged += _proBalanceHandler;
    }

    /// <summary>
    /// The null checks make a second call, or a call before SubscribeEngineEvents, do nothing.
    /// </summary>
    private void UnsubscribeEngineEvents()
    {
        if (_foregroundHandler is not null)
        {
            _lasso.ForegroundBoostChanged -= _foregroundHandler;
            _foregroundHandler = null;
        }

        if (_proBalanceHandler is not null)
        {
            _lasso.ProBalanceChanged -= _proBalanceHandler;
            _proBalanceHandler = null;
        }
    }

    /// <summary>
    /// Checks _disposed because a tick can still be running after Dispose has disposed the timer.
    /// </summary>
    private void OnFlushTimer()
    {
        if (_disposed)
        {
            return;
        }

        if (_logDirty)
        {
            // Posts FlushLog rather than FlushLogCore so the dirty check is repeated when it
            // actually runs.
            _ui.Post(FlushLog, Logger);
        }
    }

    /// <summary>
    /// Añade una línea al log con recorte acotado y, si se pide, vuelca el log al ViewModel.
    /// </summary>
    private void AppendLog(string message, bool flush = false)
    {
        lock (_logLock)
        {
            // Trimming first keeps a message ending in a line break from adding an empty line to
            // the joined log.
            string line = message.TrimEnd('\r', '\n');
            if (line.Length > MaxLogLineLength)
            {
                // Example: a 1,500-character message keeps its first 1,000 characters plus "…",
                // 1,001 in all, before the timestamp prefix.
                line = line[..MaxLogLineLength] + "…";
            }

            // Example: a line becomes "[14:05:09] text", using _clock for the time.
            _log.Add($"[{_clock():HH:mm:ss}] {line}");
            _logDirty = true;
        }

        if (flush)
        {
            // Called after leaving the lock, so the lock is held only while the buffer changes.
            FlushLog();
        }
    }

    private async Task StartEngineForProAsync(CancellationToken ct)
    {
        // Stays null when the read fails; the engine still starts, only without profile-derived
        // settings.
        PowerProfileInfo? profile = null;
        try
        {
            profile = await _power.GetCurrentProfileAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn("Error controlado al sincronizar Lasso con el perfil de energía", ex);
        }

        await _ui.InvokeAsync(() =>
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                if (profile is not null)
                {
                    ApplyIntelligence(profile);
                }

                // Started after the profile settings are applied, so monitoring begins with them.
                _lasso.StartMonitoring();
                // The label changes only when StartMonitoring returns; on failure the error goes
                // to the log and the label stays as it was.
                ToggleEngineText = EngineRunningText;
                AppendLog("Motor de Prioridad Dinámica PRO activo en segundo plano.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warn("Error iniciando el motor de prioridad", ex);
                AppendLog("Error iniciando motor de prioridad: " + ex.Message);
            }

            // Runs in both outcomes, so the start message or the error shows at once.
            FlushLogCore();
        }, ct).ConfigureAwait(false);
    }

    private void ApplyIntelligence(PowerProfileInfo profile)
    {
        // Decide maps the profile to a priority, a default foreground-boost value and a log
        // message.
        LassoDecision decision = LassoIntelligence.Decide(profile);

        // Example: if the decision says false but the user switched boost on, the engine gets
        // true; with no user choice it gets false.
        bool foregroundBoost = IsForegroundBoostCustomized ? ForegroundBoostEnabled : decision.ForegroundBoost;
        // The with-copy keeps every other engine setting and replaces only these two.
        _lasso.UpdateSettings(_lasso.CurrentSettings with
        {
            BoostPriority = decision.Priority,
            EnableForegroundBoost = foregroundBoost
        });

        // Mirrors the decision in the checkbox only when the user hasn't chosen; the flag stops
        // the setter treating this as a customization.
        if (!IsForegroundBoostCustomized)
        {
            _applyingIntelligence = true;
            try
            {
                ForegroundBoostEnabled = decision.ForegroundBoost;
            }
            finally
            {
                _applyingIntelligence = false;
            }
        }

        AppendLog(decision.LogMessage);
    }

    private async Task ApplyGamerAsync(CancellationToken ct)
    {
        // The Gamer profile is applied only when _pro confirms PRO; otherwise nothing is logged or
        // changed here.
        if (await _pro.EnsureProUnlockedAsync("Modo gamer (0,5 ms)", ct).ConfigureAwait(true))
        {
            await ApplyProfileAsync(PowerProfileType.Gamer, "Modo gamer (0,5 ms)", ct).ConfigureAwait(true);
        }
    }

    private async Task ApplyProfileAsync(PowerProfileType type, string label, CancellationToken ct)
    {
        // Only buffered; the final InvokeAsync flushes it together with the outcome.
        AppendLog($"Aplicando {label}...");

        try
        {
            // A false result is logged as a failure; the profile is re-read only on success so the
            // banner shows what the system reports.
            bool success = await _power.ApplyProfileAsync(type, ct).ConfigureAwait(false);
            if (success)
            {
                PowerProfileInfo profile = await _power.GetCurrentProfileAsync(ct).ConfigureAwait(false);

                await _ui.InvokeAsync(() =>
                {
                    if (_disposed)
                    {
                        return;
                    }

                    ActiveProfileBanner = Banner(profile);
                    AppendLog($"{label} aplicado con éxito (Reloj de alta precisión y CPU configurados).");
                    ApplyIntelligence(profile);
                    // Raised inside the UI callback after the disposal check; Dispose clears these
                    // subscribers.
                    BalloonRequested?.Invoke("JaldeZo — Perfil de Energía", $"{label} activado.");
                }, ct).ConfigureAwait(false);
            }
            else
            {
                AppendLog($"Falló la aplicación de {label}.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn($"Error al aplicar el perfil de energía {label}", ex);
            AppendLog($"Error al aplicar {label}: {ex.Message}");
        }

        // Runs on every path except cancellation, so the start line and the outcome appear
        // together; after a cancellation the timer picks them up.
        await _ui.InvokeAsync(FlushLogCore, ct).ConfigureAwait(false);
    }

    private async Task ToggleEngineAsync(CancellationToken ct)
    {
        // Stopping needs no license; only the start branch asks _pro.
        if (_lasso.IsRunning)
        {
            _lasso.StopMonitoring();
            await _ui.InvokeAsync(() =>
            {
                // The paused label differs from the locked one, marking a user stop rather than a
                // missing license.
                ToggleEngineText = "Reanudar Motor";
                AppendLog("Motor de Prioridad Dinámica pausado por el usuario.");
                FlushLogCore();
            }, ct).ConfigureAwait(false);
        }
        else
        {
            // When _pro refuses, the engine stays stopped and the label is unchanged.
            if (!await _pro.EnsureProUnlockedAsync("Motor Afinidad CPU y Prioridad Dinámica", ct).ConfigureAwait(false))
            {
                return;
            }

            _lasso.StartMonitoring();
            await _ui.InvokeAsync(() =>
            {
                ToggleEngineText = EngineRunningText;
                AppendLog("Motor de Prioridad Dinámica reanudado.");
                FlushLogCore();
            }, ct).ConfigureAwait(false);
        }
    }

    private void UpdateSettings()
    {
        // Built on top of the current engine settings, so fields not set from the checkboxes carry
        // over.
        ProcessLassoSettings updated = _lasso.CurrentSettings with
        {
            EnableForegroundBoost = ForegroundBoostEnabled,
            EnableProBalance = ProBalanceEnabled,
            ForegroundAffinity = HybridAffinityEnabled ? CpuCoreAffinityType.PCoresOnly : CpuCoreAffinityType.AllCores
        };

        _lasso.UpdateSettings(updated);
        // P-Cores logs the checkbox, while the engine receives the derived affinity: true gives
        // PCoresOnly, false AllCores.
        AppendLog($"Ajustes de CPU actualizados: Boost={updated.EnableForegroundBoost}, ProBalance={updated.EnableProBalance}, P-Cores={HybridAffinityEnabled}", flush: true);
    }

    /// <summary>
    /// Title for every dialog in the cleanup flow.
    /// </summary>
    private const string CleanupTitle = "Limpiar planes duplicados";
    /// <summary>
    /// Caps how many plans or names are listed in the confirmation and the repeated-name warning.
    /// </summary>
    private const int MaxListedPlans = 8;

    /// <summary>
    /// Busca los planes de energía duplicados de Máximo rendimiento y, tras confirmar, los elimina
    /// uno a uno. La detección y la eliminación viven en la biblioteca; aquí solo se orquesta diálogo,
    /// log y avisos.
    /// </summary>
    private async Task CleanDuplicatePlansAsync(CancellationToken ct)
    {
        try
        {
            // Continuations keep the captured context because dialog calls follow the awaits.
            DuplicatePlanScan scan = await _cleanup.FindDuplicateUltimatePlansAsync(ct).ConfigureAwait(true);

            // A failed scan is reported as an error and nothing is deleted.
            if (!scan.Succeeded)
            {
                ReportCleanupError("No se pudo leer la lista de planes de energía: " + scan.Error);
                return;
            }

            if (scan.Duplicates.Count == 0)
            {
                ReportNothingToClean(scan);
                return;
            }

            // Deletion starts only after the user confirms; declining only logs the cancellation.
            if (_dialogs.Confirm(CleanupTitle, BuildConfirmationText(scan)))
            {
                await DeleteDuplicatesAsync(scan, ct).ConfigureAwait(true);
                return;
            }

            AppendLog("Limpieza de planes duplicados cancelada por el usuario.", true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn("Error al limpiar planes de energía duplicados", ex);
            // Reached by any non-cancellation failure in scan, dialogs or deletion; cancellation
            // propagates.
            ReportCleanupError("Error al limpiar planes duplicados: " + ex.Message);
        }
    }

    /// <summary>
    /// The same message goes to the log, with a prefix, and to an error dialog.
    /// </summary>
    private void ReportCleanupError(string message)
    {
        AppendLog("Error: " + message, flush: true);
        _dialogs.Error(CleanupTitle, message);
    }

    /// <summary>
    /// Resuelve el motivo por el que no hay nada que limpiar sin catalogarlo como error, porque
    /// en ambos casos la acción ha concluido con éxito.
    /// </summary>
    private void ReportNothingToClean(DuplicatePlanScan scan)
    {
        // Case order: repeated unrecognized names are reported only without an active duplicate;
        // with neither there is simply nothing to do; otherwise the active duplicate is the
        // reason.
        if (scan.ActiveDuplicate is null
            && scan.RepeatedUnrecognizedNames is { Count: > 0 } repeated)
        {
            ReportRepeatedUnrecognized(repeated);
            return;
        }

        if (scan.ActiveDuplicate is null)
        {
            AppendLog("No hay planes de energía duplicados.", flush: true);
            _dialogs.Info(CleanupTitle, "No hay planes duplicados de Máximo rendimiento.");
            return;
        }

        // El plan activo está duplicado: se conserva por diseño, pero se avisa de que hay algo pendiente.
        string text = ActiveDuplicateNote(scan.ActiveDuplicate) + " Cambia a otro plan (por ejemplo Equilibrado) y vuelve a ejecutar la limpieza.";
        AppendLog("Aviso: " + text, flush: true);
        _dialogs.Warning(CleanupTitle, text);
    }

    /// <summary>
    /// Avisa de que hay planes repetidos con el mismo nombre, pero sin la GUID canónica reconocida.
    /// </summary>
    private void ReportRepeatedUnrecognized(IReadOnlyList<string> names)
    {
        // Example: ten repeated names show only the first eight, each wrapped in «» and joined by
        // ", ".
        string shown = string.Join(", ", names.Take(MaxListedPlans).Select(n => $"«{n}»"));
        string text = $"No se reconoció ningún plan como Máximo rendimiento duplicado, pero hay planes con el mismo nombre repetido: {shown}. Es posible que el nombre no se reconozca por el idioma de Windows; no se elimina nada automáticamente.";
        AppendLog("Aviso: " + text, flush: true);
        _dialogs.Warning(CleanupTitle, text);
    }

    private static string ActiveDuplicateNote(PowerPlanEntry active) => $"El plan activo ({ShortPlan(active)}) es un duplicado, por eso no se modifica.";

    /// <summary>
    /// Example: a plan named "X" shows as "X · " plus the first eight characters of its hyphenated
    /// GUID and "…".
    /// </summary>
    private static string ShortPlan(PowerPlanEntry plan) => plan.Name + " · " + plan.Guid.ToString("D")[..8] + "…";

    private static string BuildConfirmationText(DuplicatePlanScan scan)
    {
        var text = new StringBuilder();
        // The count is the full scan.Duplicates.Count even though at most MaxListedPlans entries
        // are listed below.
        text.Append("Se eliminarán ").Append(scan.Duplicates.Count)
            .Append(" planes de energía duplicados; no se tocan el plan activo ni los planes de otros programas.")
            .AppendLine().AppendLine();

        foreach (PowerPlanEntry duplicate in scan.Duplicates.Take(MaxListedPlans))
        {
            text.Append("• ").AppendLine(ShortPlan(duplicate));
        }

        // Example: 11 duplicates list eight entries followed by "… y 3 más.".
        if (scan.Duplicates.Count > MaxListedPlans)
        {
            text.Append("… y ").Append(scan.Duplicates.Count - MaxListedPlans).AppendLine(" más.");
        }

        // Names the active duplicate so the user knows that copy will remain.
        if (scan.ActiveDuplicate is not null)
        {
            text.AppendLine().Append(ActiveDuplicateNote(scan.ActiveDuplicate));
        }

        return text.AppendLine().Append("¿Continuar?").ToString();
    }

    /// <summary>
    /// Ejecuta las eliminaciones confirmadas y resume el resultado en el log y en un diálogo.
    /// </summary>
    private async Task DeleteDuplicatesAsync(DuplicatePlanScan scan, CancellationToken ct)
    {
        // Only the GUIDs of the scanned duplicates are passed; each result carries a status and a
        // detail.
        IReadOnlyList<PowerPlanDeleteResult> results = await _cleanup.DeleteDuplicateUltimatePlansAsync(scan.Duplicates.Select(p => p.Guid).ToList(), ct).ConfigureAwait(true);

        // Example: results Deleted, Deleted, Skipped, Failed give "Eliminados: 2 · Omitidos: 1 ·
        // Errores: 1".
        int deleted = results.Count(r => r.Status == PowerPlanDeleteStatus.Deleted);
        int skipped = results.Count(r => r.Status == PowerPlanDeleteStatus.Skipped);
        var failures = results.Where(r => r.Status == PowerPlanDeleteStatus.Failed).ToList();

        string summary = $"Eliminados: {deleted} · Omitidos: {skipped} · Errores: {failures.Count}";
        AppendLog("Limpieza de planes duplicados. " + summary, flush: true);

        // Without failures an info dialog suffices; otherwise a warning adds one line per failure.
        if (failures.Count == 0)
        {
            _dialogs.Info(CleanupTitle, summary);
            return;
        }

        // Each failure line shows the first eight characters of the GUID and its Detail.
        string details = string.Join(Environment.NewLine, failures.Select(f => "• " + f.Guid.ToString("D")[..8] + "…: " + f.Detail));
        _dialogs.Warning(CleanupTitle, summary + Environment.NewLine + Environment.NewLine + details);
    }

    /// <summary>
    /// Solicita la activación de la licencia PRO.
    /// </summary>
    private async Task UnlockProAsync(CancellationToken ct) => await _pro.RequestActivationAsync(ct).ConfigureAwait(true);

    /// <summary>
    /// May be raised on any thread, so the work is posted to the UI dispatcher and skipped if
    /// disposal happened meanwhile.
    /// </summary>
    private void OnProChanged(object? sender, EventArgs e)
    {
        _ui.Post(() =>
        {
            if (_disposed)
            {
                return;
            }

            // IsPro has no field of its own, so its change is announced explicitly.
            OnPropertyChanged(nameof(IsPro));

            // A running engine and its label are left unchanged, whatever the new license state.
            if (_lasso.IsRunning)
            {
                return;
            }

            // With the engine stopped, gaining PRO starts it; otherwise the button shows the
            // locked label.
            if (_pro.IsPro)
            {
                StartEngineAfterActivation();
            }
            else
            {
                ToggleEngineText = EngineLockedText;
            }
        }, Logger);
    }

    /// <summary>
    /// Exceptions are only logged as warnings; if StartMonitoring throws, the label and log keep
    /// their previous state.
    /// </summary>
    private void StartEngineAfterActivation()
    {
        try
        {
            _lasso.StartMonitoring();
            ToggleEngineText = EngineRunningText;
            AppendLog("¡Licencia PRO Activada! Motor Afinidad CPU y Prioridad Dinámica iniciado automáticamente.", true);
        }
        catch (Exception ex)
        {
            Logger.Warn("Error al iniciar el motor tras activar PRO", ex);
        }
    }

}
