/*
 * Reports an apply or restore run: counts, succeeded and failed keys, errors and warnings, with
 * each list defaulting to empty.
 */
namespace JaldeZo.Core.Interfaces;

public record DebloatOperationResult
{
    public bool Success { get; init; }
    public int ItemsApplied { get; init; }
    public int ItemsRestored { get; init; }
    public IReadOnlyList<string> SuccessfulKeys { get; init; } = [];
    public IReadOnlyList<string> FailedKeys { get; init; } = [];
    public IReadOnlyList<string> Errors { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
