namespace JaldeZo.Services.Hardware;

/// <summary>
/// Raw state of one XInput slot as measured by <see cref="Win32XInputNativeSource"/>; the
/// peripheral monitor maps it to the Core telemetry record.
/// </summary>
public sealed record RawGamepadState(
    int UserIndex,
    bool IsConnected,
    double PollingRateHz,
    double JitterMs,
    double InputLatencyMs,
    string ControllerType,
    bool HasData);
