using System;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// A session of the shared LibreHardwareMonitor engine (<see cref="HardwareMonitorService"/>):
/// runs queries and actions against a <see cref="Computer"/> instance asynchronously.
/// </summary>
public interface IHardwareMonitorSession : IDisposable
{
    /// <summary>
    /// Queries receive the shared Computer instance; the task completes with the query result or
    /// faults with its exception.
    /// </summary>
    Task<T> ExecuteSessionAsync<T>(Func<Computer, T> query, CancellationToken cancellationToken = default);

    Task ExecuteSessionAsync(Action<Computer> action, CancellationToken cancellationToken = default);
}

/// <summary>
/// Failure reporting for a session: <see cref="IsUnavailable"/> and <see cref="LastFailure"/> let
/// providers surface the engine's state instead of a misleading "no sensors found" message.
/// </summary>
public interface IHardwareMonitorSessionStatus
{
    /// <summary>
    /// Lets callers tell an unavailable engine apart from one that simply found no sensors.
    /// </summary>
    bool IsUnavailable { get; }

    string? LastFailure { get; }
}
