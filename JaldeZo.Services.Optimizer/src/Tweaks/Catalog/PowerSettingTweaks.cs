using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>Lote de ajustes de ajustes de energía (powercfg) del catálogo; hoy sin entradas.</summary>
public static class PowerSettingTweaks
{
    /// <summary>Definiciones del lote, en orden estable.</summary>
    public static IReadOnlyList<TweakDefinition> All { get; } = [];
}
