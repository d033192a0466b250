/*
 * Decides whether a process name belongs to a known game. It trims the name and looks it up,
 * ignoring case, in a set of process names built once on first use. The set holds the catalog's
 * process names for every demanding game profile plus a fixed list of game ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JaldeZo.Services.Optimizer;

namespace JaldeZo.Ui.ZeroMode;

public sealed class CatalogGameProcessDetector : IGameProcessDetector
{
    /// <summary>
    /// Lazy builds the set on the first call, and every instance shares it because the field is
    /// static.
    /// </summary>
    private static readonly Lazy<HashSet<string>> Names = new(Build);

    /// <summary>
    /// Null, empty or blank names are never games; surrounding spaces are trimmed before the
    /// lookup.
    /// </summary>
    public bool IsGameProcess(string processName)
        => !string.IsNullOrWhiteSpace(processName) && Names.Value.Contains(processName.Trim());

    /// <summary>
    /// Any name that appears more than once collapses in the HashSet, whose comparer ignores case.
    /// </summary>
    private static HashSet<string> Build()
        => new(
            Games.GameProcessCatalog.ProcessNamesFor(
                DemandingGameProfiles.AllProfiles.Select(p => p.GameId)
                    .Concat(new[]
                    {
                        "CS2",
                        "Warzone",
                        "MarvelRivals",
                        "TheFinals",
                        "PUBG",
                        "ApexLegends",
                        "RocketLeague",
                        "Fortnite",
                        "Valorant",
                        "EASportsFC",
                        "LeagueOfLegends",
                        "AimLab",
                        "RainbowSixSiege",
                        "Overwatch2",
                        "Dota2",
                    })),
            StringComparer.OrdinalIgnoreCase);
}
