/*
 * Builds the list of GameProfile entries that GameOptimizerService scans. A fixed list of eSports
 * games comes first, each with its launcher, config root and relative path. After it comes each
 * demanding-catalog game not marked as handled by the eSports pipeline, converted from its first
 * effective config location. The list order is the scan order. IsEngineOptimized uses the same
 * pipeline flag to tell which path optimizes a given game id.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Juegos que escanea <see cref="GameOptimizerService"/>: los de eSports, con escritor propio, y
/// después los del catálogo exigente que optimiza el motor de configuración.
/// </summary>
internal static class GameProfileCatalog
{
    /// <summary>
    /// Sets only these five properties, so every other GameProfile member keeps its default.
    /// </summary>
    private static GameProfile Esports(string id, string name, LauncherType launcher, ConfigPathType root, string path) =>
        new() { Id = id, DisplayName = name, LauncherType = launcher, ConfigPathType = root, RelativeConfigPath = path };

    /// <summary>Perfiles en orden de escaneo.</summary>
    public static IReadOnlyList<GameProfile> BuildAll()
    {
        // Some entries point at a folder rather than a file, such as the Warzone players folder
        // and the VALORANT Config folder. Their paths are kept exactly as written.
        var profiles = new List<GameProfile>
        {
            Esports(GameProfileIds.CS2, "Counter-Strike 2", LauncherType.Steam, ConfigPathType.SteamUserData, @"730\local\cfg\cs2_video.txt"),
            Esports(GameProfileIds.Warzone, "Call of Duty: Warzone", LauncherType.BattleNet, ConfigPathType.UserDocuments, @"Call of Duty\players"),
            Esports(GameProfileIds.MarvelRivals, "Marvel Rivals", LauncherType.Steam, ConfigPathType.LocalAppData, @"Marvel\Saved\Config\WindowsClient\GameUserSettings.ini"),
            Esports(GameProfileIds.TheFinals, "THE FINALS", LauncherType.Steam, ConfigPathType.LocalAppData, @"Discovery\Saved\Config\WindowsClient\GameUserSettings.ini"),
            Esports(GameProfileIds.PUBG, "PUBG: BATTLEGROUNDS", LauncherType.Steam, ConfigPathType.LocalAppData, @"TslGame\Saved\Config\WindowsNoEditor\GameUserSettings.ini"),
            Esports(GameProfileIds.ApexLegends, "Apex Legends", LauncherType.EA, ConfigPathType.SavedGames, @"Respawn\Apex\local\videoconfig.txt"),
            Esports(GameProfileIds.RocketLeague, "Rocket League", LauncherType.Epic, ConfigPathType.UserDocuments, @"My Games\Rocket League\TAGame\Config\TASystemSettings.ini"),
            Esports(GameProfileIds.Fortnite, "Fortnite", LauncherType.Epic, ConfigPathType.LocalAppData, @"FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini"),
            Esports(GameProfileIds.Valorant, "VALORANT", LauncherType.Riot, ConfigPathType.LocalAppData, @"VALORANT\Saved\Config"),
            Esports(GameProfileIds.EASportsFC, "EA SPORTS FC", LauncherType.EA, ConfigPathType.UserDocuments, "fcsetup.ini"),
            Esports(GameProfileIds.Rust, "Rust", LauncherType.Steam, ConfigPathType.SteamCommon, @"cfg\client.cfg"),
            Esports(GameProfileIds.AimLab, "Aim Lab", LauncherType.Steam, ConfigPathType.AppData, @"LocalLow\Statespace\aimlab_tb\config.json"),
            Esports(GameProfileIds.LeagueOfLegends, "League of Legends", LauncherType.Riot, ConfigPathType.Standalone, @"Config\game.cfg"),
            Esports(GameProfileIds.RainbowSixSiege, "Rainbow Six Siege", LauncherType.Ubisoft, ConfigPathType.UserDocuments, @"My Games\Rainbow Six - Siege\GameSettings.ini"),
            Esports(GameProfileIds.Overwatch2, "Overwatch 2", LauncherType.BattleNet, ConfigPathType.UserDocuments, @"Overwatch\Settings\Settings_v0.ini"),
            Esports(GameProfileIds.Dota2, "Dota 2", LauncherType.Steam, ConfigPathType.SteamCommon, @"game\dota\cfg\video.txt"),
        };

        // Demanding games marked HandledByEsportsPipeline are not added here.
        foreach (var demanding in DemandingGameProfiles.AllProfiles.Where(p => !p.HandledByEsportsPipeline))
        {
            // Only the first effective location is used, so each demanding profile must have at
            // least one, or the indexer throws.
            var location = demanding.EffectiveConfigLocations[0];
            // The launcher is the first supported one, or Standalone when the list is empty.
            // LocalAppData, AppData and Documents map directly, and InstallDir, like any other
            // root, becomes SteamCommon. A null relative path is stored as an empty string.
            profiles.Add(new GameProfile
            {
                Id = demanding.GameId,
                DisplayName = demanding.DisplayName,
                LauncherType = demanding.SupportedLaunchers.FirstOrDefault(LauncherType.Standalone),
                ConfigPathType = location.Root switch
                {
                    GameConfigRoot.LocalAppData => ConfigPathType.LocalAppData,
                    GameConfigRoot.AppData => ConfigPathType.AppData,
                    GameConfigRoot.Documents => ConfigPathType.UserDocuments,
                    _ => ConfigPathType.SteamCommon,
                },
                RelativeConfigPath = location.RelativePath ?? string.Empty,
            });
        }

        // The eSports entries stay ahead of the demanding games.
        return profiles;
    }

    /// <summary>True si el juego lo optimiza el motor de configuración y no un escritor de eSports.</summary>
    public static bool IsEngineOptimized(string gameId) =>
        DemandingGameProfiles.FindById(gameId) is { HandledByEsportsPipeline: false };
}
