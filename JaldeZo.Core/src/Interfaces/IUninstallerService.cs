/*
 * Declares uninstaller operations: streaming installed apps asynchronously, sizing a directory in
 * bytes, and running either a standard uninstall or a deep purge for one app.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IUninstallerService
{
    IAsyncEnumerable<InstalledApp> EnumerateAppsAsync(CancellationToken cancellationToken = default);
    Task<long> CalculateDirectorySizeBytesAsync(string directoryPath, CancellationToken cancellationToken = default);
    Task<UninstallExecutionResult> ExecuteStandardUninstallAsync(InstalledApp app, CancellationToken cancellationToken = default);
    Task<DeepPurgeResult> ExecuteDeepPurgeAsync(InstalledApp app, CancellationToken cancellationToken = default);
    /// <summary>
    /// Forwards to ExecuteStandardUninstallAsync with the same arguments, so implementing that
    /// method covers both names.
    /// </summary>
    Task<UninstallExecutionResult> UninstallStandardAsync(InstalledApp app, CancellationToken cancellationToken = default)
        => ExecuteStandardUninstallAsync(app, cancellationToken);
    /// <summary>
    /// Likewise forwards to ExecuteDeepPurgeAsync unchanged.
    /// </summary>
    Task<DeepPurgeResult> UninstallDeepWithPurgeAsync(InstalledApp app, CancellationToken cancellationToken = default)
        => ExecuteDeepPurgeAsync(app, cancellationToken);
}
