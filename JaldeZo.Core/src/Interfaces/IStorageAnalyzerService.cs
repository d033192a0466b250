using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Disk intelligence (SSD/HDD read-only analysis).
/// </summary>
public interface IStorageAnalyzerService
{
    /// <summary>
    /// Read-only: only queries drive properties and writes nothing.
    /// </summary>
    Task<IReadOnlyList<StorageDriveInfo>> ScanAllDrivesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// devicePath is the physical device path, not a drive letter.
    /// </summary>
    Task<StorageDriveInfo> GetDriveDetailsAsync(
        string devicePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Estimates the remaining lifespan of the given drive. Read-only.
    /// </summary>
    Task<DriveLifespanEstimate> EstimateDriveLifespanAsync(
        string devicePath,
        CancellationToken cancellationToken = default);
}
