/*
 * Builds debloat catalog entries from plain arguments. App, Tweak and Service each start from
 * Create, which sets the fields they all share. App and Service then copy that entry with a `with`
 * expression to set their own fields. The tier decides the default badge and which preset sets
 * include the entry; Service swaps the badge for a risk label.
 */
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

internal static class DebloatCatalogBuilder
{
    /// <summary>
    /// Each prefix ends with a space, so Service can place the parenthesized label directly after
    /// it.
    /// </summary>
    private const string LowRisk = "🟢 Riesgo Bajo ";
    private const string MediumRisk = "🟡 Riesgo Medio ";
    private const string HighRisk = "🔴 Riesgo Alto ";

    /// <summary>
    /// Builds an app entry. For package "Clipchamp" the pattern becomes "*Clipchamp*", a wildcard
    /// that matches any package name containing the fragment. App entries keep the tier badge from
    /// Create and the default values of RiskLevel and IsProtected, and are typed as app packages.
    /// </summary>
    public static DebloatItem App(string key, string name, string description, string recommendation, string package, DebloatTier tier, string? warning = null)
    {
        var item = Create(DebloatCategory.PreinstalledApps, key, name, description, recommendation, tier, warning);
        return item with { TargetPackagePattern = $"*{package}*", ItemType = DebloatItemType.AppPackage };
    }

    public static DebloatItem Tweak(DebloatCategory category, string key, string name, string description, string recommendation, DebloatTier tier, string? warning = null) =>
        Create(category, key, name, description, recommendation, tier, warning);

    public static DebloatItem Service(string key, string name, string description, string recommendation, DebloatRiskLevel risk, string riskLabel, DebloatTier tier, string? warning = null, bool isProtected = false)
    {
        var item = Create(DebloatCategory.Services, key, name, description, recommendation, tier, warning);
        // For risk Medium and riskLabel "x", the badge becomes "🟡 Riesgo Medio (x)", replacing the
        // tier badge from Create.
        return item with { SafetyBadge = $"{RiskPrefix(risk)}({riskLabel})", RiskLevel = risk, IsProtected = isProtected };
    }

    /// <summary>
    /// Low and any unlisted level fall to the low-risk prefix.
    /// </summary>
    private static string RiskPrefix(DebloatRiskLevel risk) => risk switch
    {
        DebloatRiskLevel.Medium => MediumRisk,
        DebloatRiskLevel.High => HighRisk,
        _ => LowRisk
    };

    private static DebloatItem Create(DebloatCategory category, string key, string name, string description, string recommendation, DebloatTier tier, string? warning) =>
        new()
        {
            Key = key, Name = name,
            Description = warning is null ? description : description + " Aviso: " + warning,
            Category = category,
            SafetyBadge = tier switch { DebloatTier.Gamer => "Modo Gamer", DebloatTier.Optional => "Opcional", _ => "Safe" },
            Recommendation = recommendation,
            IncludedInRecommended = tier == DebloatTier.Recommended,
            IncludedInAggressive = tier != DebloatTier.Optional
        };
}
