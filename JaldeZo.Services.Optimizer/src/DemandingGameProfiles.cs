/*
 * Holds a fixed catalog of demanding PC games and looks games up in it, either by id or by the
 * name of a running process. Each DemandingGameProfile stores a game's engine, process and
 * executable names, launcher ids and the places where its config file can be found. The static
 * catalog is built once, when the type is first used, and is exposed read-only. Both lookups scan
 * the catalog in declaration order and return the first profile that matches, or null if none
 * does.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Indica DÓNDE un juego almacena su archivo de config: la raíz
/// (LOCALAPPDATA, APPDATA o InstallDir) más la ruta relativa a ella.
/// </summary>
public sealed record GameConfigLocation(GameConfigRoot Root, string RelativePath);

/// <summary>
/// EffectiveConfigLocations returns ConfigLocations unchanged whenever it is set, so the order of
/// its entries is kept. When ConfigLocations is null, it returns a single InstallDir entry built
/// from RelativeConfigPath. For example, MonsterHunterWorld has no ConfigLocations, so it yields
/// one location: InstallDir with "config.ini". The "!" only silences the nullable warning, so a
/// null RelativeConfigPath still produces an entry with a null path. Paths are stored as given and
/// may include a "*" segment, as in the EldenRing entry.
/// </summary>
public sealed record DemandingGameProfile(
    string GameId,
    string DisplayName,
    GameEngineType EngineType,
    IReadOnlyList<string> ProcessNames,
    IReadOnlyList<LauncherType> SupportedLaunchers,
    string? SteamAppId,
    string? EpicAppName,
    string? XboxPackageFamilyName,
    string? RelativeConfigPath,
    IReadOnlyList<string>? KnownExecutableNames,
    IReadOnlyList<GameConfigLocation>? ConfigLocations = null,
    bool HandledByEsportsPipeline = false)
{
    /// <summary>
    /// Acceso seguro: si ConfigLocations es null, devuelve una sola entrada
    /// InstallDir con RelativeConfigPath (que puede ser null).
    /// </summary>
    public IReadOnlyList<GameConfigLocation> EffectiveConfigLocations =>
        ConfigLocations ?? new[] { new GameConfigLocation(GameConfigRoot.InstallDir, RelativeConfigPath!) };
}

/// <summary>
/// Static lookup point for the profiles; it keeps no mutable state and nothing needs to be called
/// first.
/// </summary>
public static class DemandingGameProfiles
{
    /// <summary>
    /// Declaration order decides which profile wins when a name appears in more than one entry.
    /// MonsterHunterWorld, MonsterHunterWilds, EscapeFromTarkov and Rust have no ConfigLocations,
    /// so they use the InstallDir fallback. Every entry sets KnownExecutableNames, which
    /// FindByProcessName depends on. Rust is the only entry with HandledByEsportsPipeline set to
    /// true.
    /// </summary>
    private static readonly IReadOnlyList<DemandingGameProfile> _catalog = new List<DemandingGameProfile>
    {
        new(
            GameId: "ArkSurvivalAscended",
            DisplayName: "ARK: Survival Ascended",
            EngineType: GameEngineType.Unreal5,
            ProcessNames: new[] { "ArkAscended.exe", "ShooterGame.exe" },
            SupportedLaunchers: new[] { LauncherType.Steam, LauncherType.Epic, LauncherType.Standalone },
            SteamAppId: "2399830",
            EpicAppName: "ShooterGame",
            XboxPackageFamilyName: "StudioWildcard.ARKSurvivalAscended",
            // Mantenemos ambas entradas como fallbacks ordenados:
            // primero LOCALAPPDATA, luego la carpeta del juego.
            RelativeConfigPath: @"ShooterGame\Saved\Config\Windows\Engine.ini",
            KnownExecutableNames: new[] { "ArkAscended.exe", "ShooterGame-Win64-Shipping.exe" },
            ConfigLocations: new[]
            {
                new GameConfigLocation(GameConfigRoot.LocalAppData, @"ShooterGame\Saved\Config\Windows\Engine.ini"),
                new GameConfigLocation(GameConfigRoot.InstallDir,   @"ShooterGame\Saved\Config\Windows\Engine.ini")
            },
            HandledByEsportsPipeline: false
        ),
        new(
            GameId: "MonsterHunterWorld",
            DisplayName: "Monster Hunter: World",
            EngineType: GameEngineType.MtFramework,
            ProcessNames: new[] { "MonsterHunterWorld.exe" },
            SupportedLaunchers: new[] { LauncherType.Steam },
            SteamAppId: "582010",
            EpicAppName: null,
            XboxPackageFamilyName: "Capcom.MonsterHunterWorld",
            RelativeConfigPath: "config.ini",
            KnownExecutableNames: new[] { "MonsterHunterWorld.exe" }
        ),
        new(
            GameId: "MonsterHunterWilds",
            DisplayName: "Monster Hunter: Wilds",
            EngineType: GameEngineType.ReEngine,
            ProcessNames: new[] { "MonsterHunterWilds.exe" },
            SupportedLaunchers: new[] { LauncherType.Steam },
            SteamAppId: "2246340",
            EpicAppName: null,
            XboxPackageFamilyName: "Capcom.MonsterHunterWilds",
            RelativeConfigPath: "config.ini",
            KnownExecutableNames: new[] { "MonsterHunterWilds.exe" }
        ),
        new(
            GameId: "Cyberpunk2077",
            DisplayName: "Cyberpunk 2077",
            EngineType: GameEngineType.RedEngine,
            ProcessNames: new[] { "Cyberpunk2077.exe" },
            SupportedLaunchers: new[] { LauncherType.Steam, LauncherType.Epic, LauncherType.Standalone },
            SteamAppId: "1091500",
            EpicAppName: "Cyberpunk2077",
            XboxPackageFamilyName: "CDProjektRED.Cyberpunk2077",
            RelativeConfigPath: @"CD Projekt Red\Cyberpunk 2077\UserSettings.json",
            KnownExecutableNames: new[] { "Cyberpunk2077.exe" },
            ConfigLocations: new[]
            {
                new GameConfigLocation(GameConfigRoot.LocalAppData, @"CD Projekt Red\Cyberpunk 2077\UserSettings.json")
            }
        ),
        new(
            GameId: "EldenRing",
            DisplayName: "Elden Ring",
            EngineType: GameEngineType.HavokVision,
            ProcessNames: new[] { "eldenring.exe" },
            SupportedLaunchers: new[] { LauncherType.Steam },
            SteamAppId: "1245620",
            EpicAppName: null,
            XboxPackageFamilyName: null,
            RelativeConfigPath: @"EldenRing\*\GraphicsConfig.xml",
            KnownExecutableNames: new[] { "eldenring.exe", "start_protected_game.exe" },
            ConfigLocations: new[]
            {
                new GameConfigLocation(GameConfigRoot.AppData,   @"EldenRing\*\GraphicsConfig.xml"),
                new GameConfigLocation(GameConfigRoot.InstallDir, "GraphicsConfig.xml")
            }
        ),
        new(
            GameId: "BlackMythWukong",
            DisplayName: "Black Myth: Wukong",
            EngineType: GameEngineType.Unreal5,
            ProcessNames: new[] { "b1-Win64-Shipping.exe", "b1.exe" },
            SupportedLaunchers: new[] { LauncherType.Steam, LauncherType.Epic },
            SteamAppId: "2358720",
            EpicAppName: "b1",
            XboxPackageFamilyName: null,
            RelativeConfigPath: @"b1\Saved\Config\Windows\Engine.ini",
            KnownExecutableNames: new[] { "b1-Win64-Shipping.exe", "b1.exe" },
            ConfigLocations: new[]
            {
                new GameConfigLocation(GameConfigRoot.LocalAppData, @"b1\Saved\Config\Windows\Engine.ini"),
                new GameConfigLocation(GameConfigRoot.InstallDir,   @"b1\Saved\Config\Windows\Engine.ini")
            }
        ),
        new(
            GameId: "EscapeFromTarkov",
            DisplayName: "Escape from Tarkov",
            EngineType: GameEngineType.Unity,
            ProcessNames: new[] { "EscapeFromTarkov.exe", "EscapeFromTarkov_BE.exe" },
            SupportedLaunchers: new[] { LauncherType.Standalone },
            SteamAppId: null,
            EpicAppName: null,
            XboxPackageFamilyName: null,
            RelativeConfigPath: @"EscapeFromTarkov_Data\boot.config",
            KnownExecutableNames: new[] { "EscapeFromTarkov.exe", "BsgLauncher.exe" }
        ),
        new(
            GameId: "Rust",
            DisplayName: "Rust",
            EngineType: GameEngineType.Unity,
            ProcessNames: new[] { "RustClient.exe", "Rust.exe" },
            SupportedLaunchers: new[] { LauncherType.Steam },
            SteamAppId: "252490",
            EpicAppName: null,
            XboxPackageFamilyName: null,
            RelativeConfigPath: @"cfg\client.cfg",
            KnownExecutableNames: new[] { "RustClient.exe", "Rust.exe" },
            HandledByEsportsPipeline: true
        )
    };

    /// <summary>
    /// Returns the catalog list itself rather than a copy, in declaration order.
    /// </summary>
    public static IReadOnlyList<DemandingGameProfile> AllProfiles => _catalog;

    /// <summary>
    /// Compares ids with ordinal, case-insensitive matching, so "eldenring" finds the EldenRing
    /// profile. A null or unknown id matches nothing and returns null.
    /// </summary>
    public static DemandingGameProfile? FindById(string gameId)
        => _catalog.FirstOrDefault(p => string.Equals(p.GameId, gameId, StringComparison.OrdinalIgnoreCase));

    public static DemandingGameProfile? FindByProcessName(string processName)
    {
        // Adds ".exe" only when the name does not already end with it, ignoring case. For example,
        // "RustClient" becomes "RustClient.exe", while "eldenring.EXE" is left as it is. The
        // catalog names all carry the suffix, so this step lets bare names from a process list
        // still match.
        string clean = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? processName : processName + ".exe";
        // A name matches if it appears in either ProcessNames or KnownExecutableNames, ignoring
        // case. For example, "BsgLauncher" maps to EscapeFromTarkov, and
        // "ShooterGame-Win64-Shipping" maps to ArkSurvivalAscended, even though neither name is in
        // its profile's ProcessNames. The "!" on KnownExecutableNames relies on every catalog
        // entry setting that list.
        return _catalog.FirstOrDefault(p => p.ProcessNames.Any(proc => string.Equals(proc, clean, StringComparison.OrdinalIgnoreCase))
                                           || p.KnownExecutableNames!.Any(exe => string.Equals(exe, clean, StringComparison.OrdinalIgnoreCase)));
    }
}
