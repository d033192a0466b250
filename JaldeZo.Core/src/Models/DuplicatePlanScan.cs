namespace JaldeZo.Core.Models;

/// <summary>
/// Result of scanning the power plans for duplicate Ultimate Performance plans.
/// </summary>
public sealed record DuplicatePlanScan
{
    public bool Succeeded { get; init; }

    /// <summary>
    /// Why the scan failed; null when it succeeded.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Duplicates that may be deleted; the active plan is never among them.
    /// </summary>
    public IReadOnlyList<PowerPlanEntry> Duplicates { get; init; } = [];

    /// <summary>
    /// Set when the active plan is itself a duplicate, so it is left in place.
    /// </summary>
    public PowerPlanEntry? ActiveDuplicate { get; init; }

    /// <summary>
    /// Plan names repeated on the machine that are not recognised as Ultimate Performance.
    /// </summary>
    public IReadOnlyList<string>? RepeatedUnrecognizedNames { get; init; }
}
