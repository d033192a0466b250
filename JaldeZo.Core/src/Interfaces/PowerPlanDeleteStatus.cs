/*
 * Outcome of a power-plan deletion attempt, carried by PowerPlanDeleteResult.
 */
namespace JaldeZo.Core.Interfaces;

public enum PowerPlanDeleteStatus
{
    Deleted,
    BlockedActive,
    BlockedOfficial,
    Failed,
}
