/*
 * Frees physical memory through an INativeMemoryOperations implementation, the Windows one by
 * default. It can purge the standby list and empty working sets, and it samples available and
 * standby memory before and after so the result reports the change. The query helpers convert byte
 * counts to whole megabytes. A separate path compacts this process's managed heap before trimming
 * its own working set. All work runs synchronously, and the Task-returning methods wrap results
 * that are already computed.
 */
using System.Diagnostics;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Perform physical memory trimming and standby list page purging using native Windows APIs.
/// </summary>
public sealed class MemoryCleanerService : IMemoryCleanerService
{
    private const long BytesPerMb = 1024L * 1024L;

    private readonly INativeMemoryOperations _nativeOps;
    private readonly IProcessRunner? _processRunner;

    public MemoryCleanerService(INativeMemoryOperations? nativeOps = null, IProcessRunner? processRunner = null)
    {
        _nativeOps = nativeOps ?? new WindowsNativeMemoryOperations();
        _processRunner = processRunner;
    }

    public Task<MemoryCleanResult> CleanMemoryAsync(
        bool purgeStandbyList = true,
        bool cleanWorkingSets = true,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var stopwatch = Stopwatch.StartNew();

        // Integer division truncates, so 1,572,864 bytes reports as 1 MB.
        long freeMbBefore = _nativeOps.GetAvailablePhysicalMemoryBytes() / BytesPerMb;
        // Standby memory is sampled only when purging, so both samples are null otherwise.
        long? standbyBefore = purgeStandbyList ? _nativeOps.GetStandbyMemoryBytes() : null;

        // When purging is off, a Success=false result is used. The flags below also test
        // purgeStandbyList, so this is not reported as a purge error.
        NativeOperationResult standbyResult = purgeStandbyList
            ? _nativeOps.PurgeStandbyList()
            : new NativeOperationResult(Success: false);

        long workingSetCleanedBytes = cleanWorkingSets
            ? _nativeOps.EmptyWorkingSets()
            : 0L;

        // Stopped before the after-samples are taken, so DurationMs covers only the purge and the
        // trim.
        stopwatch.Stop();

        long freeMbAfter = _nativeOps.GetAvailablePhysicalMemoryBytes() / BytesPerMb;
        long? standbyAfter = purgeStandbyList ? _nativeOps.GetStandbyMemoryBytes() : null;

        // Null unless both samples exist. The value is clamped at zero because standby can grow in
        // between; for example, 2,000 MB before and 2,100 MB after reports 0, not -100 MB.
        long? standbyFreedBytes = standbyBefore.HasValue && standbyAfter.HasValue
            ? Math.Max(0, standbyBefore.Value - standbyAfter.Value)
            : null;

        var result = new MemoryCleanResult
        {
            WorkingSetCleanedBytes = workingSetCleanedBytes,
            StandbyListPurged = purgeStandbyList && standbyResult.Success,
            StandbyPurgeError = purgeStandbyList && !standbyResult.Success ? standbyResult.Error : null,
            StandbyFreedBytes = standbyFreedBytes,
            FreeMemoryMbBefore = freeMbBefore,
            FreeMemoryMbAfter = freeMbAfter,
            DurationMs = stopwatch.Elapsed.TotalMilliseconds
        };

        return Task.FromResult(result);
    }

    public Task<long> GetAvailableMemoryMbAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_nativeOps.GetAvailablePhysicalMemoryBytes() / BytesPerMb);
    }

    public async Task<long> GetStandbyMemoryMbAsync(CancellationToken cancellationToken = default)
    {
        long? mb = await TryGetStandbyMemoryMbAsync(cancellationToken).ConfigureAwait(false);
        // Unavailable standby data becomes 0 here. TryGetStandbyMemoryMbAsync keeps it as null.
        return mb ?? 0L;
    }

    public Task<long?> TryGetStandbyMemoryMbAsync(CancellationToken cancellationToken = default)
    {
        long? bytes = _nativeOps.GetStandbyMemoryBytes();
        return Task.FromResult<long?>(bytes.HasValue ? bytes.Value / BytesPerMb : null);
    }

    public long TrimCurrentProcessWorkingSet()
    {
        try
        {
            // The collections on either side of WaitForPendingFinalizers let objects released by
            // finalizers be reclaimed and compacted before the OS trim.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);

            using Process currentProcess = Process.GetCurrentProcess();
            _nativeOps.TrimWorkingSet(currentProcess.Handle);
            // Process caches its counters; without Refresh, WorkingSet64 would show the value from
            // before the trim.
            currentProcess.Refresh();
            return currentProcess.WorkingSet64;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these two exception types are absorbed and reported as 0; any other exception
            // propagates.
            OptimizerTrace.Warn(nameof(MemoryCleanerService), "No se pudo recortar el working set propio.", ex);
            return 0;
        }
    }
}
