/*
 * Contract for hardware readings: one-shot snapshot, sensor, thermal and RAM queries, plus a
 * continuous mode that passes each batch of readings to a callback.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IHardwareMonitorService
{
    Task<HardwareSnapshot> GetHardwareSnapshotAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SensorReading>> GetSensorReadingsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ThermalAssessment>> GetThermalAssessmentsAsync(CancellationToken cancellationToken = default);
    Task<RamProfile> GetRamProfileAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The interface has no stop member; cancellationToken is the only stopping input this call
    /// accepts.
    /// </summary>
    Task StartContinuousMonitoringAsync(TimeSpan interval, Action<IReadOnlyList<SensorReading>> onReadings, CancellationToken cancellationToken = default);
}
