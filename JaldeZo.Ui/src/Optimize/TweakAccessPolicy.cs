using JaldeZo.Core.Tweaks;
using JaldeZo.Services.Optimizer;

namespace JaldeZo.Ui.Optimize;

/// <summary>
/// Separación free/pro de optimización.
/// </summary>
public enum TweakAccess
{
    Free,
    Caution,
    Pro
}

/// <summary>
/// Access is decided from risk first; category only matters for Caution tweaks, and anything beyond
/// Safe or Caution is always Pro.
/// </summary>
public static class TweakAccessPolicy
{
    /// <summary>El nivel de acceso de un ajuste según su riesgo y su categoría.</summary>
    public static TweakAccess GetAccess(TweakDefinition tweak)
    {
        ArgumentNullException.ThrowIfNull(tweak);
        return tweak.Risk switch
        {
            TweakRisk.Safe => TweakAccess.Free,
            TweakRisk.Caution => CautionAccessByCategory.TryGetValue(tweak.Category, out var access)
                ? access
                : TweakAccess.Caution,
            _ => TweakAccess.Pro
        };
    }

    public static TweakAccess GetProfileAccess(TweakProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Ids are compared ordinally and case-sensitively, so a profile id must match the listed
        // spelling exactly to be Free.
        return FreeProfileIds.Contains(profile.Id) ? TweakAccess.Free : TweakAccess.Pro;
    }

    public static bool RequiresPro(TweakDefinition tweak) => GetAccess(tweak) == TweakAccess.Pro;

    /// <summary>
    /// Acceso de los ajustes de Precaución según su categoría; una categoría
    /// que no figura aquí queda en Precaución.
    /// </summary>
    public static IReadOnlyDictionary<TweakCategory, TweakAccess> CautionAccessByCategory { get; } =
        new Dictionary<TweakCategory, TweakAccess>
        {
            [TweakCategory.Privacy] = TweakAccess.Free,
            [TweakCategory.Performance] = TweakAccess.Free,
            [TweakCategory.System] = TweakAccess.Free,
            [TweakCategory.Interface] = TweakAccess.Pro,
            [TweakCategory.Explorer] = TweakAccess.Pro,
            [TweakCategory.Network] = TweakAccess.Pro,
            [TweakCategory.Services] = TweakAccess.Pro,
            [TweakCategory.Gaming] = TweakAccess.Pro,
            [TweakCategory.Power] = TweakAccess.Pro,
            [TweakCategory.Updates] = TweakAccess.Pro,
            // Categorías del catálogo, con el acceso de su equivalente de arriba.
            [TweakCategory.CpuMemory] = TweakAccess.Free,
            [TweakCategory.Storage] = TweakAccess.Free
        };

    /// <summary>Perfiles curados disponibles sin Pro; el resto pertenece a Pro.</summary>
    public static IReadOnlySet<string> FreeProfileIds { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "privacidad",
        "comodidad-explorador",
        "rendimiento-ligero"
    };
}
