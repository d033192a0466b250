namespace JaldeZo.Core.Models;

/// <summary>
/// Which CPU cores a process is assigned to.
/// </summary>
public enum CpuCoreAffinityType
{
    /// <summary>
    /// AllCores is 0, so a default value places no core restriction.
    /// </summary>
    AllCores = 0,
    PerformanceCoresOnly = 1,
    EfficiencyCoresOnly = 2,
    Performance = PerformanceCoresOnly,
    PerformanceCores = PerformanceCoresOnly,
    PCoresOnly = PerformanceCoresOnly,
    EfficiencyCores = EfficiencyCoresOnly,
    Generic = AllCores,
    Unchanged = AllCores,
}
