using System.Diagnostics;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Motor de optimización de procesos y afinidad de CPU modelado a partir de ProcessLasso.
/// Toda la lógica es testeable sin tocar hardware: las estadísticas de CPU se inyectan
/// vía <see cref="IProcessSystemAccessor"/> (que en tests se sustituye por un doble) y la
/// topología por <see cref="ICpuTopologyProvider"/>.
/// </summary>
public sealed class ProcessLassoEngine : IProcessLassoEngine, IDisposable
{
    /// <summary>
    /// Retraso máximo añadido por el backoff ante fallos consecutivos del bucle.
    /// </summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WorkerStopTimeout = TimeSpan.FromSeconds(2);

    private readonly object _lock = new();
    private readonly IProcessSystemAccessor _processAccessor;
    private readonly ICpuTopologyProvider _cpuTopologyProvider;
    private readonly Action<string, Exception?> _log;

    private CancellationTokenSource? _cts;
    private Task? _workerTask;

    // Estado de monitorizacion (protegido por _lock).
    private BoostedProcess? _boosted;
    private readonly Dictionary<int, (string Name, ProcessPriorityClass OriginalPriority)> _throttledProcesses = new();
    private bool _hadTransitionOnLastTick;
    private bool _isRunning;
    private ProcessLassoSettings _settings;

    /// <inheritdoc />
    public bool IsRunning { get { lock (_lock) return _isRunning; } }

    /// <inheritdoc />
    public ProcessLassoSettings CurrentSettings { get { lock (_lock) return _settings; } }

    /// <inheritdoc />
    public event EventHandler<ForegroundBoostEventArgs>? ForegroundBoostChanged;

    /// <inheritdoc />
    public event EventHandler<ProBalanceEventArgs>? ProBalanceChanged;

    /// <summary>
    /// Construye el motor. Si no se inyectan dependencias se usan implementaciones reales de
    /// Windows; <paramref name="log"/> recibe los diagnósticos (por defecto, la traza del optimizador).
    /// </summary>
    public ProcessLassoEngine(
        IProcessSystemAccessor? processAccessor = null,
        ICpuTopologyProvider? cpuTopologyProvider = null,
        ProcessLassoSettings? settings = null,
        Action<string, Exception?>? log = null)
    {
        _processAccessor = processAccessor ?? new WindowsProcessSystemAccessor();
        _cpuTopologyProvider = cpuTopologyProvider ?? new WindowsCpuTopologyProvider();
        _settings = settings ?? new ProcessLassoSettings();
        _log = log ?? ((msg, ex) => OptimizerTrace.Error(nameof(ProcessLassoEngine), msg, ex));
    }

    /// <inheritdoc />
    public ProcessLassoState GetCurrentState()
    {
        // La topología se consulta fuera del lock (puede ser lenta: WMI/CPUID).
        var topology = _cpuTopologyProvider.GetCpuTopology();

        lock (_lock)
        {
            return new ProcessLassoState
            {
                IsRunning = _isRunning,
                CurrentForegroundProcessId = _boosted?.Pid,
                CurrentForegroundProcessName = _boosted?.Name,
                ThrottledProcessIds = _throttledProcesses.Keys.ToList(),
                CpuTopology = topology
            };
        }
    }

    /// <inheritdoc />
    public void UpdateSettings(ProcessLassoSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_lock) _settings = settings;
    }

    // ------------------------------------------------------------------ //
    //  Ciclo de vida: inicio / parada (worker periódico con sondeo)       //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Arranca el worker de monitorización. Es idempotente: si ya estaba en marcha
    /// no hace nada.
    /// </summary>
    public void StartMonitoring()
    {
        CancellationToken token;
        lock (_lock)
        {
            if (_isRunning) return;
            _cts = new CancellationTokenSource();
            token = _cts.Token;
            _isRunning = true;
            // The task is created inside the lock so a concurrent Stop always sees both the token
            // source and the task, or neither.
            _workerTask = Task.Run(() => RunLoopAsync(token), token);
        }
    }

    /// <summary>
    /// Detiene el worker y devuelve todos los procesos modificados a su estado original.
    /// Espera breve (<see cref="WorkerStopTimeout"/>) a que el worker termine para no
    /// bloquear la interfaz.
    /// </summary>
    public void StopMonitoring()
    {
        CancellationTokenSource? cts;
        Task? worker;
        lock (_lock)
        {
            if (!_isRunning) return;
            // Fields are cleared under the lock, but cancel and wait happen outside it, because
            // the worker's tick takes the same lock.
            _isRunning = false;
            cts = _cts;
            worker = _workerTask;
            _cts = null;
            _workerTask = null;
        }

        // The wait is bounded; a tick still running after the timeout may finish later, and the
        // restore below takes the lock so it never interleaves with it.
        CancelAndWait(cts, worker);

        // Nada escucha ya el motor (workers cancelados): construir las listas de
        // eventos bajo el lock evita la condición de carrera con un tick en vuelo.
        var pending = new List<Action>();
        // Restore runs after the worker is stopped so a late tick cannot boost or throttle again
        // between restore and shutdown.
        lock (_lock)
        {
            RestoreForegroundProcess(pending);
            RestoreThrottledProcesses(pending);
        }
        // Handlers run outside the lock so they may call back into the engine.
        RaiseAll(pending);
    }

    // ------------------------------------------------------------------ //
    //  Tick de monitorización (testeable sin timer ni hardware)           //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Ejecuta UN ciclo de monitorización: aplica Foreground Boost y Pro Balance
    /// sobre el estado actual del sistema. Es el núcleo determinista del motor y
    /// lo que invoca el bucle periódico.
    /// </summary>
    public Task ProcessMonitoringTickAsync(CancellationToken cancellationToken = default)
    {
        // Los eventos se difieren al final del tick: los manejadores pertenecen al
        // cliente y podrían llamar de vuelta al motor (deadlock con _lock).
        var pending = new List<Action>();
        lock (_lock)
        {
            // Checked inside the lock so a tick that starts after cancellation changes nothing.
            cancellationToken.ThrowIfCancellationRequested();
            // Reset each tick; any boost change or throttle change sets it again, which drives the
            // polling interval.
            _hadTransitionOnLastTick = false;
            // Boost runs first so ProBalance below sees the new boosted PID and never throttles
            // the foreground process.
            HandleForegroundBoost(pending);
            HandleProBalance(pending);
        }
        RaiseAll(pending);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Intervalo efectivo del siguiente ciclo: el normal mientras haya actividad
    /// (transición o procesos con CPU proBalance), el de baja frecuencia en reposo
    /// si el sondeo adaptativo está activo.
    /// </summary>
    public TimeSpan GetEffectivePollingInterval()
    {
        lock (_lock)
        {
            // Idle interval applies only when adaptive polling is on, the last tick changed
            // nothing and no process is throttled; any of these keeps the normal interval.
            return _settings.UseAdaptivePolling && !_hadTransitionOnLastTick && _throttledProcesses.Count == 0
                ? _settings.IdlePollingInterval
                : _settings.PollingInterval;
        }
    }

    // ------------------------------------------------------------------ //
    //  Afinidad de CPU / topología híbrida                                //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Calcula la máscara de afinidad para un tipo de núcleo. Si el tipo pedido no
    /// existe en el procesador (ej. P-Cores en una CPU no híbrida), degrada a todos
    /// los núcleos lógicos en vez de devolver una máscara vacía.
    /// </summary>
    public long CalculateAffinityMask(CpuCoreAffinityType coreType)
    {
        var topology = _cpuTopologyProvider.GetCpuTopology();
        return coreType switch
        {
            CpuCoreAffinityType.PerformanceCores => topology.PerformanceCoreMask != 0 ? topology.PerformanceCoreMask : topology.AllCoresMask,
            CpuCoreAffinityType.EfficiencyCores => topology.EfficiencyCoreMask != 0 ? topology.EfficiencyCoreMask : topology.AllCoresMask,
            _ => topology.AllCoresMask,
        };
    }

    /// <summary>Establece la máscara de afinidad de un proceso.</summary>
    public bool SetProcessAffinity(int processId, long affinityMask)
    {
        return _processAccessor.SetProcessAffinity(processId, affinityMask);
    }

    /// <summary>
    /// Asigna un proceso a un tipo de núcleo adecuado; tipo desconocido → genérico.
    /// </summary>
    public bool AssignProcessToCoreType(int processId, CpuCoreAffinityType coreType)
    {
        return SetProcessAffinity(processId, CalculateAffinityMask(coreType));
    }

    /// <summary>
    /// Detiene la monitorización y restaura los procesos modificados.
    /// </summary>
    public void Dispose()
    {
        StopMonitoring();
    }

    /// <summary>
    /// Retraso por backoff exponencial ante fallos consecutivos, acotado a
    /// <see cref="MaxBackoff"/>. Expuesto para tests.
    /// </summary>
    internal static TimeSpan ComputeBackoff(int consecutiveFailures, TimeSpan baseInterval)
    {
        // The exponent is held at 0..16 so the shift never exceeds 65536 times the base, even
        // after very many failures.
        var exponent = Math.Clamp(consecutiveFailures - 1, 0, 16);
        // Doubles per consecutive failure: with a 2 s base, failure 1 gives 2 s, failure 3 gives 8
        // s, failure 5 gives 32 s, which the cap below cuts to 30 s.
        var backoff = TimeSpan.FromTicks(baseInterval.Ticks * (1L << exponent));
        return backoff > MaxBackoff ? MaxBackoff : backoff;
    }

    // ------------------------------------------------------------------ //
    //  Bucle y errores                                                     //
    // ------------------------------------------------------------------ //

    private async Task RunLoopAsync(CancellationToken token)
    {
        var failures = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                await ProcessMonitoringTickAsync(token).ConfigureAwait(false);
                // Any successful tick resets the count, so backoff restarts from the base
                // interval.
                failures = 0;
                await Task.Delay(GetEffectivePollingInterval(), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                failures++;
                _log($"Fallo en el ciclo de monitorizacion (consecutivos: {failures}).", ex);
                // Backoff builds on the current effective interval, so a long idle interval also
                // lengthens the retry delay. A false result means cancellation arrived during the
                // wait.
                if (!await DelayOrCancelAsync(ComputeBackoff(failures, GetEffectivePollingInterval()), token).ConfigureAwait(false))
                    break;
            }
        }
    }

    private static async Task<bool> DelayOrCancelAsync(TimeSpan delay, CancellationToken token)
    {
        try
        {
            await Task.Delay(delay, token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private void CancelAndWait(CancellationTokenSource? cts, Task? worker)
    {
        try
        {
            cts?.Cancel();
            // Cancel before waiting, otherwise the worker could sit in Task.Delay for the whole
            // polling interval.
            worker?.Wait(WorkerStopTimeout);
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
        {
            // cancelación esperada
        }
        catch (Exception ex)
        {
            _log("Error al detener el worker de monitorizacion.", ex);
        }
        finally
        {
            // Disposed in finally so the token source is released even when waiting throws.
            cts?.Dispose();
        }
    }

    private void RaiseAll(List<Action> pending)
    {
        foreach (var raise in pending)
        {
            // Each handler is isolated so one failing subscriber does not stop the events after
            // it.
            try { raise(); }
            catch (Exception ex) { _log("Un manejador de eventos del motor lanzo una excepcion.", ex); }
        }
    }

    // ------------------------------------------------------------------ //
    //  Foreground Boost                                                    //
    // ------------------------------------------------------------------ //

    private void HandleForegroundBoost(List<Action> pending)
    {
        if (!_settings.EnableForegroundBoost)
        {
            RestoreForegroundProcess(pending);
            return;
        }

        var fgPid = _processAccessor.GetForegroundProcessId();
        // Unchanged foreground (including both null) is not a transition and leaves the current
        // boost alone.
        if (fgPid == _boosted?.Pid)
            return;

        _hadTransitionOnLastTick = true;
        // The previous process is restored before boosting the next, so at most one process is
        // boosted at a time.
        RestoreForegroundProcess(pending);

        if (fgPid == null) return;
        var fgName = _processAccessor.GetProcessName(fgPid.Value);
        // Nameless or excluded foreground processes stay unboosted; the previous one has already
        // been restored.
        if (string.IsNullOrEmpty(fgName) || IsExcluded(fgName)) return;

        BoostForeground(fgPid.Value, fgName, pending);
    }

    private void BoostForeground(int pid, string name, List<Action> pending)
    {
        var originalPriority = _processAccessor.GetProcessPriority(pid);
        // A process whose priority can't be read is skipped entirely, so nothing is recorded that
        // could not be restored.
        if (originalPriority == null) return;
        // A process Pro Balance still throttles takes its saved priority and leaves that list, so
        // the release does not undo the boost and the restore puts back the real original.
        if (_throttledProcesses.Remove(pid, out var throttled))
            originalPriority = throttled.OriginalPriority;

        var settings = _settings;

        long? originalAffinity = null;
        bool affinityChanged = false;
        // Affinity changes only for processes the game filter accepts, and only when a non-generic
        // core type is configured.
        if (settings.ForegroundAffinity != CpuCoreAffinityType.Generic && LassoGameFilter.IsGame(name, settings))
        {
            originalAffinity = _processAccessor.GetProcessAffinity(pid);
            // AffinityChanged stays false unless the original mask was read, so restore never
            // writes an unknown mask.
            if (originalAffinity != null)
                affinityChanged = AssignProcessToCoreType(pid, settings.ForegroundAffinity);
        }

        // Recorded before the priority is set, so even a failed set is later restored to the
        // original priority.
        _boosted = new BoostedProcess(pid, name, originalPriority.Value, originalAffinity, affinityChanged);

        if (originalPriority.Value != settings.BoostPriority)
            _processAccessor.SetProcessPriority(pid, settings.BoostPriority);

        var args = new ForegroundBoostEventArgs(pid, name, originalPriority.Value, settings.BoostPriority, IsBoosted: true);
        pending.Add(() => ForegroundBoostChanged?.Invoke(this, args));
    }

    private void RestoreForegroundProcess(List<Action> pending)
    {
        var proc = _boosted;
        if (proc == null) return;
        // Cleared first so a second restore call is a no-op.
        _boosted = null;

        _processAccessor.SetProcessPriority(proc.Pid, proc.OriginalPriority);

        if (proc.AffinityChanged && proc.OriginalAffinity != null)
        {
            if (!_processAccessor.SetProcessAffinity(proc.Pid, proc.OriginalAffinity.Value))
                _log($"No se pudo restaurar la afinidad original del PID {proc.Pid} (el proceso pudo haber terminado).", null);
        }

        // The event reports the current BoostPriority setting as the old value, which may differ
        // from what was applied if settings changed since.
        var args = new ForegroundBoostEventArgs(proc.Pid, proc.Name, _settings.BoostPriority, proc.OriginalPriority, IsBoosted: false);
        pending.Add(() => ForegroundBoostChanged?.Invoke(this, args));
    }

    // ------------------------------------------------------------------ //
    //  ProBalance                                                          //
    // ------------------------------------------------------------------ //

    private void HandleProBalance(List<Action> pending)
    {
        if (!_settings.EnableProBalance)
        {
            RestoreThrottledProcesses(pending);
            return;
        }

        var processes = _processAccessor.GetRunningProcessesSnapshot();
        var currentPids = new HashSet<int>();

        foreach (var item in processes)
        {
            currentPids.Add(item.ProcessId);

            // The boosted process and excluded names are never throttled; if one was throttled
            // earlier, it is released now.
            if (item.ProcessId == _boosted?.Pid || IsExcluded(item.ProcessName))
            {
                ReleaseThrottled(item, pending);
                continue;
            }

            // Processes at or above the threshold are throttled; those below are released, so a
            // process crossing back and forth toggles each tick.
            if (item.CpuPercent >= _settings.ProBalanceCpuThresholdPercent)
                ThrottleIfNeeded(item, pending);
            else
                ReleaseThrottled(item, pending);
        }

        // Entries for processes no longer in the snapshot are dropped without setting priority,
        // since those PIDs are gone.
        foreach (var pid in _throttledProcesses.Keys.Where(p => !currentPids.Contains(p)).ToList())
            _throttledProcesses.Remove(pid);
    }

    private void ThrottleIfNeeded(ProcessCpuSnapshot item, List<Action> pending)
    {
        // Already-throttled processes keep their first saved priority; throttling twice would save
        // the lowered value as the original.
        if (_throttledProcesses.ContainsKey(item.ProcessId)) return;

        var originalPriority = _processAccessor.GetProcessPriority(item.ProcessId);
        if (originalPriority == null) return;

        _hadTransitionOnLastTick = true;
        _throttledProcesses[item.ProcessId] = (item.ProcessName, originalPriority.Value);
        _processAccessor.SetProcessPriority(item.ProcessId, _settings.ProBalanceThrottledPriority);

        var args = new ProBalanceEventArgs(
            item.ProcessId, item.ProcessName, item.CpuPercent,
            originalPriority.Value, _settings.ProBalanceThrottledPriority,
            IsThrottled: true);
        pending.Add(() => ProBalanceChanged?.Invoke(this, args));
    }

    private void ReleaseThrottled(ProcessCpuSnapshot item, List<Action> pending)
    {
        // Only processes this engine throttled are released; others are left untouched.
        if (!_throttledProcesses.Remove(item.ProcessId, out var saved)) return;

        _hadTransitionOnLastTick = true;
        _processAccessor.SetProcessPriority(item.ProcessId, saved.OriginalPriority);

        var args = new ProBalanceEventArgs(
            item.ProcessId, item.ProcessName, item.CpuPercent,
            _settings.ProBalanceThrottledPriority, saved.OriginalPriority,
            IsThrottled: false);
        pending.Add(() => ProBalanceChanged?.Invoke(this, args));
    }

    private void RestoreThrottledProcesses(List<Action> pending)
    {
        // CPU is reported as 0 because no snapshot is taken during a full restore.
        foreach (var (pid, (name, originalPriority)) in _throttledProcesses)
        {
            _processAccessor.SetProcessPriority(pid, originalPriority);
            var args = new ProBalanceEventArgs(
                pid, name, 0,
                _settings.ProBalanceThrottledPriority, originalPriority,
                IsThrottled: false);
            pending.Add(() => ProBalanceChanged?.Invoke(this, args));
        }
        _throttledProcesses.Clear();
    }

    private bool IsExcluded(string processName)
    {
        // Normaliza a "*.exe" antes de comparar, de modo que un nombre sin
        // extensión también casa con una exclusión escrita con ella.
        var normalized = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName : processName + ".exe";
        return _settings.ExcludedProcesses.Any(ex =>
            ex.Equals(processName, StringComparison.OrdinalIgnoreCase) ||
            ex.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    // Estado del proceso que el motor ha elevado de prioridad y debe restaurar.
    // Por valor (igualdad por contenido).
    private sealed record BoostedProcess(int Pid, string Name, ProcessPriorityClass OriginalPriority,
        long? OriginalAffinity, bool AffinityChanged);
}
