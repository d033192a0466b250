using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Driver/device management: enumerate installed third-party driver packages (DriverStore),
/// identify obsolete packages, delete them, and check/install available driver updates.
/// </summary>
public interface IDriverManagerService
{
    /// <summary>Every driver package in the store.</summary>
    Task<IReadOnlyList<DriverPackageInfo>> EnumDriversAsync(CancellationToken ct = default);

    /// <summary>Packages that are no longer required.</summary>
    Task<IReadOnlyList<DriverPackageInfo>> IdentifyObsoleteDriversAsync(CancellationToken ct = default);

    /// <summary>Deletes the given packages; reports per-package status.</summary>
    Task<DriverCleanResult> DeleteObsoleteDriversAsync(IEnumerable<string> driverIds, CancellationToken ct = default);

    /// <summary>
    /// Deletes the given packages, optionally forcing removal of packages that a plain delete
    /// had to skip.
    /// </summary>
    Task<DriverCleanResult> DeleteObsoleteDriversAsync(IEnumerable<string> driverIds, bool force, CancellationToken ct = default);

    /// <summary>Pending driver updates.</summary>
    Task<IReadOnlyList<DriverUpdateInfo>> CheckDriverUpdatesAsync(CancellationToken ct = default);

    /// <summary>Downloads and installs pending driver updates and summarizes the outcome.</summary>
    Task<DriverInstallSummary> InstallDriverUpdatesAsync(CancellationToken ct = default);

    /// <summary>Exports the installed drivers into the destination folder.</summary>
    Task<bool> BackupDriversAsync(string destinationFolder, CancellationToken ct = default);
}
