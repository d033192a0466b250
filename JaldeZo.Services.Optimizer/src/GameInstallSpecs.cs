using System.Text.RegularExpressions;

namespace JaldeZo.Services.Optimizer;

/// <summary>Especificaciones de instalación por id de juego, para buscarlo en launchers y Uninstall.</summary>
internal static class GameInstallSpecs
{
    /// <summary>Ejecutables de Call of Duty que confirman Warzone.</summary>
    public static IEnumerable<string> WarzoneExecutables { get; } = ["cod.exe"];

    /// <summary>EA SPORTS FC: cualquier <c>FCnn.exe</c>.</summary>
    public static GameInstallSpec EaFc { get; } =
        new(["EA SPORTS FC"], [], new Regex(@"^FC\d{2}\.exe$", RegexOptions.IgnoreCase));

    private static readonly Dictionary<string, GameInstallSpec> EsportsSpecs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Warzone"] = new(["Call of Duty"], [.. WarzoneExecutables]),
        ["ApexLegends"] = new(["Apex Legends"], ["r5apex.exe"]),
        ["RocketLeague"] = new(["Rocket League"], ["RocketLeague.exe"]),
        ["Fortnite"] = new(["Fortnite"], ["FortniteClient-Win64-Shipping.exe"]),
        ["Valorant"] = new(["VALORANT"], ["VALORANT-Win64-Shipping.exe"]),
        ["RainbowSixSiege"] = new(["Rainbow Six"], ["RainbowSix.exe"]),
        ["LeagueOfLegends"] = new(["League of Legends"], ["LeagueClient.exe", "League of Legends.exe"]),
        ["Overwatch2"] = new(["Overwatch"], ["Overwatch.exe"]),
    };

    /// <summary>
    /// La especificación del juego, o null si no hay. Los juegos del catálogo exigente usan su
    /// nombre y sus ejecutables conocidos.
    /// </summary>
    public static GameInstallSpec? For(string gameId)
    {
        if (EsportsSpecs.TryGetValue(gameId, out var spec))
        {
            return spec;
        }

        var demanding = DemandingGameProfiles.FindById(gameId);
        return demanding is null
            ? null
            : new GameInstallSpec(
                [demanding.DisplayName],
                [.. demanding.ProcessNames, .. demanding.KnownExecutableNames ?? []]);
    }
}
