namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Selects which set of debloat items is applied.
/// </summary>
public enum DebloatProfile
{
    RecommendedSafe,
    AggressiveGamer
}

public enum DebloatItemStatus
{
    NotApplied,
    Applied
}

/// <summary>
/// Ordered from least to most risky.
/// </summary>
public enum DebloatRiskLevel
{
    LowRisk,
    MediumRisk,
    HighRisk
}

public enum DebloatItemType
{
    Standard,
    Aggressive
}
