using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Frees RAM: trims working sets and purges the standby list.
/// </summary>
public interface IMemoryCleanerService
{
    Task<MemoryCleanResult> CleanMemoryAsync(bool purgeStandbyList = true, bool cleanWorkingSets = true, CancellationToken cancellationToken = default);
    /// <summary>
    /// 0 when the standby size cannot be read.
    /// </summary>
    Task<long> GetStandbyMemoryMbAsync(CancellationToken cancellationToken = default);
}
