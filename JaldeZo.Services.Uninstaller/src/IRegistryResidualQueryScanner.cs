/*
 * Scans the registry for a ResidualQuery and returns the results as a read-only string list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JaldeZo.Services.Uninstaller;

public interface IRegistryResidualQueryScanner
{
    Task<IReadOnlyList<string>> ScanAsync(ResidualQuery query, CancellationToken cancellationToken = default);
}
