namespace JaldeZo.Core.Models;

/// <summary>
/// Estimated remaining life of one drive, with a recommendation for the user.
/// </summary>
public sealed record DriveLifespanEstimate(
    string DevicePath,
    int EstimatedRemainingLifePercent,
    long ProjectedTotalBytesWritten,
    long? TargetCapacityBytes,
    string Recommendation,
    DriveHealthStatus Health);
