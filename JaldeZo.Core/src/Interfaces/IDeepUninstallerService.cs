/*
 * Contract for removing installed applications: discovery returns InstalledApplication records,
 * which are the type DeepUninstallAsync takes. Residual scans work from a name and an optional
 * publisher, and rollback works from a file path.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IDeepUninstallerService
{
    Task<IReadOnlyList<InstalledApplication>> DiscoverInstalledAppsAsync(CancellationToken cancellationToken = default);
    Task<UninstallResult> DeepUninstallAsync(InstalledApplication app, CancellationToken cancellationToken = default);
    Task<ResidualScanResult> ScanForResidualsAsync(string appName, string? publisher = null, CancellationToken cancellationToken = default);
    Task<bool> RollbackUninstallAsync(string rollbackFilePath, CancellationToken cancellationToken = default);
}
