namespace JaldeZo.Core.Models;

/// <summary>
/// Represents the result of cleaning up the Windows component store using DISM.
/// </summary>
/// <param name="SpaceFreedBytes">Total space freed in bytes.</param>
/// <param name="ComponentsRemoved">Number of superseded components removed.</param>
/// <param name="ResetBaseApplied">Whether /ResetBase was applied.</param>
/// <param name="Status">The outcome of the cleanup operation.</param>
/// <param name="Details">Additional details about the operation.</param>
public record ComponentCleanupResult(
    long SpaceFreedBytes,
    int ComponentsRemoved,
    bool ResetBaseApplied,
    RepairStatus Status,
    string? Details);
