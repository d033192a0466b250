/*
 * Three outcomes; Modified and Unchanged are aliases of Applied and Skipped.
 */
namespace JaldeZo.Core.Models;

public enum GameFileOutcomeStatus
{
    Applied = 0,
    Skipped = 1,
    Failed = 2,
    Modified = Applied,
    Unchanged = Skipped,
}
