/*
 * Contract for a file-system residual scan keyed by application name; vendor and custom base paths
 * are optional and may be null.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IFileSystemResidualScanner
{
    Task<FileSystemResiduals> ScanResidualsAsync(
        string appName,
        string? vendor = null,
        IEnumerable<string>? customBasePaths = null,
        CancellationToken cancellationToken = default);
}
