/*
 * Contract for a disposable process-scheduling engine. Settings feed a monitoring loop that is
 * started and stopped explicitly, and each pass runs through ProcessMonitoringTickAsync. Two
 * events report foreground-boost and ProBalance changes, and CPU affinity masks can be computed
 * and applied per process id.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IProcessLassoEngine : IDisposable
{
    bool IsRunning { get; }
    ProcessLassoSettings CurrentSettings { get; }

    event EventHandler<ForegroundBoostEventArgs>? ForegroundBoostChanged;
    event EventHandler<ProBalanceEventArgs>? ProBalanceChanged;

    TimeSpan GetEffectivePollingInterval();
    ProcessLassoState GetCurrentState();
    void UpdateSettings(ProcessLassoSettings settings);
    void StartMonitoring();
    void StopMonitoring();
    Task ProcessMonitoringTickAsync(CancellationToken cancellationToken = default);

    long CalculateAffinityMask(CpuCoreAffinityType coreType);
    bool SetProcessAffinity(int processId, long affinityMask);
    bool AssignProcessToCoreType(int processId, CpuCoreAffinityType coreType);
}
