namespace JaldeZo.Core.Models
{
    /// <summary>
    /// Represents keyboard repeat settings and sampled polling telemetry.
    /// </summary>
    public sealed record KeyboardTelemetryInfo(
        int RepeatDelayMs,
        int RepeatSpeedRate,
        double SampledHz,
        bool IsHighSpeedDetected);

    /// <summary>
    /// Represents active gamepad polling and latency telemetry streams.
    /// </summary>
    public sealed record GamepadTelemetryInfo(
        int DeviceIndex,
        bool IsConnected,
        double PollingRateHz,
        double JitterMs,
        double InputLatencyMs,
        string ControllerType)
    {
        /// <summary>
        /// Defaults to true, so readings count as real data unless a creator sets it false.
        /// </summary>
        public bool HasData { get; init; } = true;
        public MeasurementSource Source { get; init; } = MeasurementSource.XInputEstimate;
    }

    /// <summary>
    /// Represents polling data for a specific input device.
    /// </summary>
    public sealed record DevicePollingInfo(
        string Id,
        string Name,
        string ShortName,
        PollingDeviceKind Kind,
        double CurrentHz,
        double AverageHz,
        double PeakHz,
        long TotalReports,
        double JitterMicroseconds,
        bool IsActive,
        MeasurementSource Source)
    {
        /// <summary>
        /// Period of one report at the mean rate, e.g. 1000 Hz gives 1 ms and 125 Hz gives 8 ms;
        /// zero or negative AverageHz yields 0 rather than dividing by zero.
        /// </summary>
        public double TheoreticalLatencyMs => AverageHz > 0 ? (1000.0 / AverageHz) : 0;
        public double Sustained1sHz { get; init; }
        public double P95Hz { get; init; }
        public double NearMaxFraction { get; init; }
        /// <summary>
        /// Defaults to Empty, so Motion has a value even when no motion counts are supplied.
        /// </summary>
        public MotionCountsInfo Motion { get; init; } = MotionCountsInfo.Empty;

        /// <summary>
        /// Parsed again on every read and not cached; Interface reads it too, so each access
        /// repeats the parse.
        /// </summary>
        public DeviceIdentity Identity => DeviceIdentity.Parse(Name, ShortName);

        /// <summary>
        /// Name holds the device path, so this alias returns the same string.
        /// </summary>
        public string DevicePath => Name;

        public string Interface => Identity.Interface;
    }

    /// <summary>
    /// Consolidated input lag figures for each device type alongside system-level timing metrics.
    /// </summary>
    public sealed record InputLagConsolidatedMatrix(
        double MouseLagMs,
        double KeyboardLagMs,
        double GamepadLagMs,
        double KernelTimerResolutionMs,
        double DisplayFrameTimeMs,
        double EstimatedTotalInputLagMs);
}
