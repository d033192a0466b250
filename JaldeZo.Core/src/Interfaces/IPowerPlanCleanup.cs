using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Finds and deletes duplicate Ultimate Performance power plans.
/// </summary>
public interface IPowerPlanCleanup
{
    /// <summary>
    /// Scan only; nothing is deleted until DeleteDuplicateUltimatePlansAsync is called.
    /// </summary>
    Task<DuplicatePlanScan> FindDuplicateUltimatePlansAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Only GUIDs the caller confirmed are deleted; each one gets its own result entry.
    /// </summary>
    Task<IReadOnlyList<PowerPlanDeleteResult>> DeleteDuplicateUltimatePlansAsync(
        IReadOnlyList<Guid> confirmed,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Result of trying to delete one power plan.
/// </summary>
public enum PowerPlanDeleteStatus
{
    /// <summary>
    /// Explicit values; these numbers may be stored or compared, so keep them stable.
    /// </summary>
    Deleted = 0,
    Skipped = 1,
    Failed = 2,
}
