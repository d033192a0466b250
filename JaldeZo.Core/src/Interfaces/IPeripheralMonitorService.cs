using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Peripheral telemetry: the mouse polling bench (Raw Input), the gamepad bench (XInput), the
/// connected gamepads and the keyboard repeat settings.
/// </summary>
public interface IPeripheralMonitorService
{
    bool IsMonitoring { get; }
    bool IsGamepadMonitoring { get; }

    /// <summary>Raised periodically while the mouse bench runs, from a worker thread.</summary>
    event Action<MousePollingRateStats> MouseStatsUpdated;

    /// <summary>Raised for each connected pad while the gamepad bench runs, from a worker thread.</summary>
    event Action<GamepadTelemetryInfo> GamepadStatsUpdated;

    /// <summary>A mouse report timestamp seen by the caller's own window hook.</summary>
    void RecordMouseSample(long timestampTicks);

    KeyboardTelemetryInfo GetKeyboardTelemetry();
    IReadOnlyList<GamepadTelemetryInfo> GetConnectedGamepads();
    Task StartMonitoringAsync(nint hwnd, CancellationToken ct);
    Task StopMonitoringAsync();

    /// <summary>While the caller's window is inactive, reports are not counted.</summary>
    void SetForegroundState(bool active);

    Task StartGamepadMonitoringAsync(CancellationToken ct);
    Task StopGamepadMonitoringAsync();

    /// <summary>Per-device polling rows of the mouse bench, or null when there is nothing to show.</summary>
    IReadOnlyList<DevicePollingInfo>? GetPollingDevices();
}
