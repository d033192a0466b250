namespace JaldeZo.Core.Models;

/// <summary>
/// Information about the logical processor topology,
/// supporting hybrid CPU architectures (Intel Alder Lake+).
/// </summary>
public record CpuTopologyInfo
{
    public int TotalLogicalCores { get; init; }
    public int PerformanceCoreCount { get; init; }
    public int EfficiencyCoreCount { get; init; }
    /// <summary>
    /// Bit N stands for logical processor N; a long holds 64 bits, so processors past 64 do not fit
    /// one mask.
    /// </summary>
    public long PerformanceCoreMask { get; init; }
    /// <summary>
    /// Counts and masks are set independently; nothing here checks that they agree.
    /// </summary>
    public long EfficiencyCoreMask { get; init; }
    public long AllCoresMask { get; init; }

    /// <summary>Whether this is a hybrid architecture (mixed P/E cores).</summary>
    public bool IsHybridArchitecture => PerformanceCoreCount > 0 && EfficiencyCoreCount > 0;
}
