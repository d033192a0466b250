namespace JaldeZo.Core.Models;

/// <summary>
/// Overall network health status.
/// </summary>
public enum NetworkOverallStatus
{
    /// <summary>
    /// Healthy is 0, so a default-initialized status reads as healthy.
    /// </summary>
    Healthy = 0,
    Degraded = 1,
    HasIssues = Error,
    NoConnectivity = 2,
    Error = 3,
    Critical = NoConnectivity,
}
