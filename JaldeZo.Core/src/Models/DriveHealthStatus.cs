namespace JaldeZo.Core.Models;

/// <summary>
/// Overall SSD/HDD health verdict.
/// </summary>
public enum DriveHealthStatus
{
    /// <summary>
    /// Healthy is 0, so a default-initialized value reads as healthy rather than Unknown.
    /// </summary>
    Healthy = 0,
    Failing = Failed,
    Caution = 1,
    Critical = 2,
    Failed = 3,
    Unknown = 4,
    Warning = Caution,
    Degraded = Critical,
    Unhealthy = Failed,
}
