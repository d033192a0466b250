using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>Lote de ajustes de rendimiento del catálogo; hoy sin entradas.</summary>
public static class PerformanceTweaks
{
    /// <summary>Definiciones del lote, en orden estable.</summary>
    public static IReadOnlyList<TweakDefinition> All { get; } = [];
}
