using JaldeZo.Services.Optimizer;

namespace JaldeZo.Ui.Games;

/// <summary>
/// Nombres de proceso por los que se reconoce en ejecución un juego del catálogo
/// visual cuyo perfil sintonizable (<see cref="DemandingGameProfile"/>) NO los declara:
/// los eSports que se optimizan con campaña competitiva (sección «Potenciador de
/// Juegos») no están entre los juegos exigentes y, sin esta tabla, la sección de
/// Juegos PRO nunca los detectaba. Un id sin entrada aquí, junto a la del perfil
/// sintonizable, no se reconoce. Contiene solo
/// datos, sin E/S: la vigilancia administrada los intersecta contra los benchmarks.
/// </summary>
public static class GameProcessCatalog
{
    /// <summary>
    /// Case-insensitive lookup, because Windows process names are case-insensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> EsportsProcesses =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["CS2"] = new[] { "cs2.exe" },
            ["Warzone"] = new[] { "cod.exe" },
            ["MarvelRivals"] = new[] { "Marvel-Win64-Shipping.exe" },
            ["TheFinals"] = new[] { "Discovery.exe" },
            ["PUBG"] = new[] { "TslGame.exe" },
            ["ApexLegends"] = new[] { "r5apex.exe", "r5apex_dx12.exe" },
            ["RocketLeague"] = new[] { "RocketLeague.exe" },
            ["Fortnite"] = new[] { "FortniteClient-Win64-Shipping.exe" },
            ["Valorant"] = new[] { "VALORANT-Win64-Shipping.exe" },
            ["EASportsFC"] = new[] { "FC24.exe", "FC25.exe", "FC26.exe" },
            ["LeagueOfLegends"] = new[] { "League of Legends.exe" },
            ["AimLab"] = new[] { "AimLab_tb.exe" },
            ["RainbowSixSiege"] = new[] { "RainbowSix.exe", "RainbowSix_Vulkan.exe" },
            ["Overwatch2"] = new[] { "Overwatch.exe" },
            ["Dota2"] = new[] { "dota2.exe" },
        };

    /// <summary>
    /// Nombres de proceso (minúsculas irrelevantes) por los que se reconocen en
    /// ejecución los juegos instalados de los dos catálogos de «Potenciador de juegos»:
    /// eSports y exigentes. Solo los catálogos con cerebro —los juegos muestran
    /// su campaña dentro del panel de sintonía del Modo Juego— y sin repetidos.
    /// </summary>
    public static IReadOnlyList<string> ProcessNamesFor(IEnumerable<string> installedGameIds)
    {
        // The sequence must not be null; ids with no entry in either table add nothing.
        ArgumentNullException.ThrowIfNull(installedGameIds);

        var names = new List<string>();
        foreach (var id in installedGameIds)
        {
            // An id may match both tables; names from both are added.
            if (EsportsProcesses.TryGetValue(id, out var esports))
            {
                names.AddRange(esports);
            }

            var demanding = DemandingGameProfiles.FindById(id);
            if (demanding is not null)
            {
                names.AddRange(demanding.ProcessNames);
                // Both the declared process names and the known executable names count as signs
                // that the game is running.
                names.AddRange(demanding.KnownExecutableNames);
            }
        }

        // Duplicates are removed ignoring case, keeping the first spelling in input order, e.g.
        // "cs2.exe" and "CS2.exe" give one entry.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
