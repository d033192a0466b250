/*
 * Contract for a cancellable scan that takes a ResidualQuery plus caller-supplied base paths and
 * returns the FileSystemResiduals found.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

public interface IFileSystemResidualQueryScanner
{
    Task<FileSystemResiduals> ScanAsync(ResidualQuery query, IEnumerable<string> customBasePaths, CancellationToken cancellationToken = default);
}
