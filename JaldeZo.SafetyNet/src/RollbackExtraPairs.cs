/*
 * Builds the extra registry value pairs that rollback may restore: catalog tweaks that fail
 * validation are dropped by Id, forbidden-target operations are stripped from the rest, and
 * Contains answers exact pair lookups.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.SafetyNet;

public sealed class RollbackExtraPairs
{
    /// <summary>
    /// Holds no pairs, so only the baseline whitelist applies.
    /// </summary>
    public static RollbackExtraPairs Empty { get; } = new(Array.Empty<TweakDefinition>());
    private readonly HashSet<RegistryPair> _pairs;

    public RollbackExtraPairs(IEnumerable<TweakDefinition> catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var list = catalog.ToList();

        // Ids match case-insensitively, and a null Id counts as empty, so such a tweak is dropped
        // only if validation reports an empty TweakId.
        var invalid = TweakCatalogValidator.Validate(list).Select(e => e.TweakId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var safe = list.Where(t => !invalid.Contains(t.Id ?? string.Empty)).Select(Safe);
        _pairs = TweakWhitelist.RegistryPairsOf(safe).ToHashSet();
    }

    public int Count => _pairs.Count;

    public bool Contains(RegistryHive hive, string key, string valueName)
        => _pairs.Contains(new RegistryPair(hive, key, valueName));

    // Mantiene solo las operaciones que no apuntan a un destino prohibido.
    private static TweakDefinition Safe(TweakDefinition t) => t with
    {
        Operations = t.Operations
            .Where(o => !TweakCatalogValidator.ForbiddenTargets.Any(f => f.Matches(o)))
            .ToList()
    };
}
