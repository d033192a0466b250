namespace JaldeZo.Core.Models;

/// <summary>
/// Represents the result of cleaning up the Windows component store using DISM.
/// </summary>
/// <param name="SpaceReclaimedBytes">Total space freed in bytes.</param>
/// <param name="PackagesRemoved">Number of superseded components removed.</param>
/// <param name="ResetBase">Whether /ResetBase was applied.</param>
/// <param name="Status">The outcome of the cleanup operation.</param>
/// <param name="Summary">Additional details about the operation.</param>
public record ComponentCleanupResult(
    long SpaceReclaimedBytes,
    int PackagesRemoved,
    bool ResetBase,
    RepairStatus Status,
    string? Summary);
