/*
 * Enums for debloat profiles, item status, risk and item type; later members alias earlier values.
 */
namespace JaldeZo.Core.Interfaces;

public enum DebloatProfile
{
    RecommendedSafe,
    AggressiveGamer,
    Recommended = RecommendedSafe,
    GamerAggressive = AggressiveGamer,
}

public enum DebloatItemStatus
{
    NotApplied,
    Applied,
    Enabled = NotApplied,
    Disabled = Applied,
    /// <summary>
    /// Numbering continues after Disabled, which equals Applied (1), so RequiresAdmin is 2 and
    /// Success is 3.
    /// </summary>
    RequiresAdmin,
    Success,
}

public enum DebloatRiskLevel
{
    LowRisk,
    MediumRisk,
    HighRisk,
    Low = LowRisk,
    Medium = MediumRisk,
    High = HighRisk,
}

public enum DebloatItemType
{
    Standard,
    Aggressive,
    AppPackage
}
