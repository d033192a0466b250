/*
 * An optimization result paired with per-file outcomes, from which applied and failed counts are
 * derived.
 */
namespace JaldeZo.Core.Models;

public sealed record GameOptimizationReport(
    GameOptimizationResult Result,
    IReadOnlyList<GameFileOutcome> Files)
{
    /// <summary>
    /// Recomputed by scanning Files on each read.
    /// </summary>
    public int AppliedFiles => Files.Count(f => f.Status == GameFileOutcomeStatus.Applied);
    public int FailedFiles => Files.Count(f => f.Status == GameFileOutcomeStatus.Failed);
    public bool HasFailures => FailedFiles > 0;
}
