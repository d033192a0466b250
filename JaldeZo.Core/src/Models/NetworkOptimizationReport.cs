namespace JaldeZo.Core.Models;

/// <summary>
/// Represents an optimization status report for competitive gaming or low latency.
/// </summary>
public record NetworkOptimizationReport
{
    public required string AdapterName { get; init; }
    public required IReadOnlyList<NetworkTweakItem> Tweaks { get; init; }
    /// <summary>
    /// Required and stored separately, so it is not derived from the IsApplied values in Tweaks.
    /// </summary>
    public required bool IsGamingOptimized { get; init; }
    public required string Summary { get; init; }
}

/// <summary>
/// Represents an individual network stack tweak configuration item.
/// </summary>
public record NetworkTweakItem
{
    public required string Name { get; init; }
    public required string Category { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// StatusText is set independently, so nothing here keeps it consistent with IsApplied.
    /// </summary>
    public required bool IsApplied { get; init; }
    public required string StatusText { get; init; }
}
