/*
 * Holds one debloat entry's identity, category, risk, preset flags and a settable current status;
 * ItemType uses an explicit init value or is derived from these.
 */
using System.Diagnostics.CodeAnalysis;

namespace JaldeZo.Core.Interfaces;

public record DebloatItem
{
    private readonly DebloatItemType? _itemType;

    public required string Key { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required DebloatCategory Category { get; init; }
    /// <summary>
    /// The only settable member, so status can change after the item is created.
    /// </summary>
    public DebloatItemStatus CurrentStatus { get; set; }
    public required string SafetyBadge { get; init; }
    public DebloatRiskLevel RiskLevel { get; init; }
    public string? Recommendation { get; init; }
    public bool IncludedInRecommended { get; init; }
    public bool IncludedInAggressive { get; init; }
    public string? TargetPackagePattern { get; init; }
    public bool IsProtected { get; init; }

    public DebloatItemType ItemType
    {
        get
        {
            if (_itemType.HasValue)
            {
                return _itemType.Value;
            }

            // Without an explicit type, Gamer items always count as Aggressive.
            if (Category == DebloatCategory.Gamer)
            {
                return DebloatItemType.Aggressive;
            }

            // Example: an item only in Aggressive gives Aggressive; one in both presets or neither
            // gives Standard.
            return IncludedInAggressive && !IncludedInRecommended
                ? DebloatItemType.Aggressive
                : DebloatItemType.Standard;
        }
        init => _itemType = value;
    }
}
