using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

/// <summary>Catálogo completo de debloat: aplicaciones, ajustes y servicios, en ese orden.</summary>
internal static class DebloatCatalogData
{
    /// <summary>Todas las entradas.</summary>
    public static IReadOnlyList<DebloatItem> Items { get; } =
        [.. DebloatCatalogApps.Items, .. DebloatCatalogTweaks.Items, .. DebloatCatalogServices.Items];
}
