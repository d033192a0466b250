using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>
/// Composición determinista del catálogo curado. Cada categoría aporta su lista pequeña y
/// autocontenida; este punto de cableado las junta en un único
/// <see cref="ITweakCatalog"/>.
/// </summary>
public static class TweakCatalog
{
    /// <summary>
    /// Lotes de definiciones en orden estable.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<TweakDefinition>> Batches { get; } =
    [
        PrivacyTweaks.All,
        ExplorerTweaks.All,
        DesktopTweaks.All,
        PerformanceTweaks.All,
        NetworkTweaks.All,
        PowerTweaks.All,
        ServicesTweaks.All,
        PowerSettingTweaks.All,
        TaskTweaks.All,
        SecurityTweaks.All,
        AppPermissionTweaks.All,
        BrowserTweaks.All,
        ShellComfortTweaks.All,
        Windows11Tweaks.All,
        CloudAndSearchTweaks.All,
        InputAndShellTweaks.All,
        RiskyTweaks.All,
        RiskyServicesTweaks.All
    ];

    /// <summary>
    /// The batches are flattened in the order given and every definition is kept; nothing here
    /// removes duplicate ids or reorders entries, so any check on ids is left to
    /// InMemoryTweakCatalog. A null argument throws before anything is built.
    /// </summary>
    public static ITweakCatalog Compose(IEnumerable<IReadOnlyList<TweakDefinition>> batches)
    {
        // Only the outer sequence is checked; a null inner batch fails later, while SelectMany is
        // enumerating.
        ArgumentNullException.ThrowIfNull(batches);
        return new InMemoryTweakCatalog(batches.SelectMany(b => b));
    }

    /// <summary>
    /// This is built from Batches when the type is first used, so every list above must be non-null
    /// by then; changing the order of Batches changes the order of Default.
    /// </summary>
    public static ITweakCatalog Default { get; } = Compose(Batches);
}
