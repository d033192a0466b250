/*
 * Collects the distinct registry locations written by tweak definitions.
 */
using System.Linq;

namespace JaldeZo.Core.Tweaks;

public static class TweakWhitelist
{
    /// <summary>
    /// Only registry value operations count, and duplicates are removed using RegistryPair's
    /// default equality.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<RegistryPair> RegistryPairsOf(
        System.Collections.Generic.IEnumerable<TweakDefinition> tweaks) =>
        [.. tweaks
            .SelectMany(t => t.Operations)
            .OfType<RegistryValueOperation>()
            .Select(o => new RegistryPair(o.Hive, o.Path, o.Name))
            .Distinct()];
}
