/*
 * Immutable memory-clean outcome: working-set bytes trimmed, standby purge result, free MB before
 * and after, and duration.
 */
namespace JaldeZo.Core.Models;

public record MemoryCleanResult
{
    public long WorkingSetCleanedBytes { get; init; }
    public bool StandbyListPurged { get; init; }
    public long FreeMemoryMbBefore { get; init; }
    public long FreeMemoryMbAfter { get; init; }
    public double DurationMs { get; init; }
    public string? StandbyPurgeError { get; init; }
    public long? StandbyFreedBytes { get; init; }

    public long InitialFreeMb => FreeMemoryMbBefore;
    public long FinalFreeMb => FreeMemoryMbAfter;
    /// <summary>
    /// Clamped at zero: 800 MB before and 750 after gives 0, not -50.
    /// </summary>
    public long MemoryFreedMb => Math.Max(0, FreeMemoryMbAfter - FreeMemoryMbBefore);
}
