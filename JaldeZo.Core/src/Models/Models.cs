namespace JaldeZo.Core.Models;

/// <summary>
/// Network tuning flags applied as part of an optimization profile.
/// </summary>
public record NetworkTweaks(
    bool DisableNaglesAlgorithm,
    bool OptimizeMtu,
    int? TcpAckFrequency,
    bool DisableAutoTuning,
    bool FlushDnsOnApply);

/// <summary>
/// A named set of Windows optimizations.
/// </summary>
public record OptimizationProfile
{
    public string Name { get; set; } = string.Empty;
    public ProfileType Type { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Defaults are empty collections, never null, so callers can enumerate a new profile without
    /// checks.
    /// </summary>
    public IReadOnlyList<ServiceAction> ServiceActions { get; set; } = new List<ServiceAction>();
    /// <summary>
    /// The dictionary is assigned once, so a null-valued string here would have to be stored by the
    /// caller; keys follow the dictionary's default ordinal comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> RegistryTweaks { get; set; } = new Dictionary<string, string>();
    public IReadOnlyList<string> ScheduledTasksToDisable { get; set; } = new List<string>();
    /// <summary>
    /// Null means the profile leaves the power plan untouched.
    /// </summary>
    public PowerPlanSettings? PowerPlan { get; set; }
    /// <summary>
    /// Null means no network settings are applied, as opposed to an instance with every flag false.
    /// </summary>
    public NetworkTweaks? NetworkTweaks { get; set; }
}

/// <summary>
/// Lightweight DTO for WMI-derived display telemetry, clean of System.Management types.
/// </summary>
public sealed record DisplayTelemetryInfo
{
    public string DeviceName { get; init; } = string.Empty;
    public string FriendlyName { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    public double RefreshRateHz { get; init; }
    public double MaxRefreshRateHz { get; init; }
    public int BitsPerPixel { get; init; }
    public bool IsHdrEnabled { get; init; }
    public string VrrTechnology { get; init; } = string.Empty;
    public bool IsPrimary { get; init; }
    /// <summary>
    /// Zero or negative rates give 0 rather than dividing by zero; e.g. 144 Hz gives about 6.94 ms
    /// and 60 Hz about 16.67 ms.
    /// </summary>
    public double FrameTimeMs => RefreshRateHz > 0 ? 1000.0 / RefreshRateHz : 0.0;

    public DisplayTelemetryInfo()
    {
    }

    /// <summary>
    /// Parameter names match the property names so positional call sites keep working; the this.
    /// prefix is what separates them from the properties.
    /// </summary>
    public DisplayTelemetryInfo(string DeviceName, string FriendlyName, int Width, int Height, double RefreshRateHz, double MaxRefreshRateHz, int BitsPerPixel, bool IsHdrEnabled, string VrrTechnology, bool IsPrimary)
    {
        this.DeviceName = DeviceName;
        this.FriendlyName = FriendlyName;
        this.Width = Width;
        this.Height = Height;
        this.RefreshRateHz = RefreshRateHz;
        this.MaxRefreshRateHz = MaxRefreshRateHz;
        this.BitsPerPixel = BitsPerPixel;
        this.IsHdrEnabled = IsHdrEnabled;
        this.VrrTechnology = VrrTechnology;
        this.IsPrimary = IsPrimary;
    }

    /// <summary>
    /// Accepts a frame time for compatibility; it is always derived from the refresh rate.
    /// </summary>
    public DisplayTelemetryInfo(string DeviceName, string FriendlyName, int Width, int Height, double RefreshRateHz, double MaxRefreshRateHz, int BitsPerPixel, bool IsHdrEnabled, string VrrTechnology, double FrameTimeMs, bool IsPrimary)
        : this(DeviceName, FriendlyName, Width, Height, RefreshRateHz, MaxRefreshRateHz, BitsPerPixel, IsHdrEnabled, VrrTechnology, IsPrimary)
    {
    }
}

/// <summary>
/// Scientific polling-stability data produced by MousePollingAnalyzer.
/// </summary>
public sealed record MousePollingRateStats
{
    public double CurrentHz { get; init; }
    public double AverageHz { get; init; }
    public double PeakHz { get; init; }
    public long SampleCount { get; init; }
    public double JitterMicroseconds { get; init; }
    /// <summary>
    /// Stored as given; it is not recomputed from AverageHz, so it can disagree with
    /// TheoreticalInputLagMs.
    /// </summary>
    public double PollingIntervalMs { get; init; }
    /// <summary>
    /// Theoretical input lag derived from polling rate: 1000/AverageHz ms.
    /// A 1000 Hz mouse has ~1ms lag vs ~8ms at 125 Hz.
    /// </summary>
    public double TheoreticalInputLagMs => AverageHz > 0 ? 1000.0 / AverageHz : 0.0;
    public string StabilityRating { get; init; } = string.Empty;
    public double Sustained1sHz { get; init; }
    public double P95Hz { get; init; }
    public MeasurementSource Source { get; init; }
    public string DeviceName { get; init; } = string.Empty;

    public MousePollingRateStats()
    {
    }

    /// <summary>
    /// Sustained1sHz, P95Hz, Source and DeviceName stay at their defaults here; set them with an
    /// object initializer or a with-expression.
    /// </summary>
    public MousePollingRateStats(double CurrentHz, double AverageHz, double PeakHz, long SampleCount, double JitterMicroseconds, double PollingIntervalMs, string StabilityRating)
    {
        this.CurrentHz = CurrentHz;
        this.AverageHz = AverageHz;
        this.PeakHz = PeakHz;
        this.SampleCount = SampleCount;
        this.JitterMicroseconds = JitterMicroseconds;
        this.PollingIntervalMs = PollingIntervalMs;
        this.StabilityRating = StabilityRating;
    }

    /// <summary>
    /// Accepts an input lag for compatibility; it is always derived from the average rate.
    /// </summary>
    public MousePollingRateStats(double CurrentHz, double AverageHz, double PeakHz, long SampleCount, double JitterMicroseconds, double PollingIntervalMs, double TheoreticalInputLagMs, string StabilityRating)
        : this(CurrentHz, AverageHz, PeakHz, SampleCount, JitterMicroseconds, PollingIntervalMs, StabilityRating)
    {
    }
}
