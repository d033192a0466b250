/*
 * Serves a fixed list of tweak definitions, with case-insensitive lookup by Id and filtering by
 * category.
 */
namespace JaldeZo.Core.Tweaks;

/// <summary>Catálogo en memoria, que alimenta el dueño del catálogo o las pruebas.</summary>
public sealed class InMemoryTweakCatalog : ITweakCatalog
{
    private readonly Dictionary<string, TweakDefinition> _byId;

    public InMemoryTweakCatalog(IEnumerable<TweakDefinition> tweaks)
    {
        ArgumentNullException.ThrowIfNull(tweaks);
        All = tweaks.ToList();
        _byId = new Dictionary<string, TweakDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in All)
        {
            // TryAdd keeps the first definition for a repeated Id, so later duplicates stay in All
            // but Find never returns them.
            _byId.TryAdd(t.Id, t);
        }
    }

    public IReadOnlyList<TweakDefinition> All { get; }

    /// <summary>
    /// A null id returns null instead of reaching the dictionary, which would throw.
    /// </summary>
    public TweakDefinition? Find(string id) => id is not null && _byId.TryGetValue(id, out var t) ? t : null;

    public IReadOnlyList<TweakDefinition> ByCategory(TweakCategory category) =>
        All.Where(t => t.Category == category).ToList();
}
