/*
 * Contract for junk cleanup: scan with optional options (null allowed) into a report, clean a
 * supplied read-only list of target items, estimate junk size as a byte count, or clean everything
 * under optional options in one call; all operations are asynchronous and take a cancellation
 * token defaulting to none.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IDeepCleanerService
{
    System.Threading.Tasks.Task<JaldeZo.Core.Models.CleanupScanReport> ScanAsync(
        JaldeZo.Core.Models.CleanupScanOptions? options = null,
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<JaldeZo.Core.Models.CleanupExecutionResult> CleanAsync(
        System.Collections.Generic.IReadOnlyList<JaldeZo.Core.Models.CleanupTargetItem> items,
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<long> EstimateJunkBytesAsync(
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<JaldeZo.Core.Models.CleanupExecutionResult> CleanAllAsync(
        JaldeZo.Core.Models.CleanupScanOptions? options = null,
        System.Threading.CancellationToken cancellationToken = default);
}
