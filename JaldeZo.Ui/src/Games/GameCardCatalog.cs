namespace JaldeZo.Ui.Games;

/// <summary>
/// Catálogo inerte de métricas y diseño visual para las tarjetas interactivas
/// de la sección «Potenciador de Juegos». Está totalmente desacoplado de la lógica del motor
/// de Services. Solo se encarga de proporcionar
/// la información de visualización y las llaves de los iconos en el catálogo XAML.
/// </summary>
public static class GameCardCatalog
{
    /// <summary>Llave del icono genérico de juego enlazado al catálogo XAML.</summary>
    public const string GenericIconKey = "Icon.Gamepad2";

    /// <summary>
    /// Shown for any id missing from Details, including null.
    /// </summary>
    private const string DefaultDetails = "Configuración competitiva de ultra baja latencia";

    /// <summary>
    /// Keys are compared case-sensitively here, unlike GameProcessCatalog; an id that differs only
    /// in case falls back to DefaultDetails.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Details =
        new System.Collections.Generic.Dictionary<string, string>
        {
            ["CS2"] = "Latencia NVIDIA Reflex | VSync Off | Sin desenfoque",
            ["Warzone"] = "Sintonización P-Cores CPU | Reflex Boost | FidelityFX CAS | VSync Off",
            ["MarvelRivals"] = "Escalabilidad Unreal Engine | Sombras Off | Sin límite FPS | VSync Off",
            ["TheFinals"] = "Unreal Engine 5 Optimizado | Post-Process Low | Latencia Reducida",
            ["PUBG"] = "Post-Processing eSports | Sombras Low | Desenfoque Off | Latencia Min",
            ["ApexLegends"] = "DirectX / Source Config | Sombras Dinámicas Off | Sin VSync",
            ["RocketLeague"] = "Sin retardo de fotograma en el hilo (OneFrameThreadLag) | Sombras dinámicas desactivadas | DirectX 11",
            ["Fortnite"] = "Modo Competitivo eSports | Hierba Off | Reflex Boost | Sombras Off | Sin Aceleración Ratón",
            ["Valorant"] = "Sintonización Riot Engine | Reflex Low Latency Boost | VSync Off | Texturas Competitivas",
            ["EASportsFC"] = "Sincronización vertical desactivada (WAITFORVSYNC=0) | Pelo (strand) desactivado | Pantalla completa",
            ["Rust"] = "GC Buffer 2048/4096 (Sin Micro-tirones) | FPS Uncapped | Sombras Off | Hierba Off",
            ["LeagueOfLegends"] = "WaitVerticalSync=0 | ShadowsEnabled=0 | FrameCapType=2 (Uncapped) | Claridad Visual",
            ["AimLab"] = "Entrada Raw Input 1:1 | Fullscreen Exclusivo | Sombras Off | Máximo Seguimiento",
            ["RainbowSixSiege"] = "VSync=0 | MaxGPUBufferedFrame=0 | Entrada Directa Ratón | FPS Ilimitado",
            ["Overwatch2"] = "Reflex Boost Activo | Reduced Buffering=1 | VSync=0 | Render Scale Fijo",
            ["Dota2"] = "VSync Off | Low Latency Reflex | FPS Max 0 | Sincronización Source 2",
            ["ArkSurvivalAscended"] = "Unreal Engine 5 | Nanite/Lumen Optimizado | Reducción Latencia | Sin Desenfoque",
            ["MonsterHunterWorld"] = "MT Framework | Frame Threading Activo | Sombras eSports | Sin VSync",
            ["MonsterHunterWilds"] = "RE Engine | Mesh LoD Streamlined | CPU Frame Scheduling | Latencia Mínima",
            ["Cyberpunk2077"] = "REDengine 4 | Async Compute Forzado | Cascaded Shadows Low | Reflex Boost",
            ["EldenRing"] = "Dantelion Engine | 60+ FPS Desbloqueado | Sombras Volumétricas Optimizadas",
            ["BlackMythWukong"] = "Unreal Engine 5 | Shaders Pre-compilados | Reflex Low Latency | Post-Processing Low",
            ["EscapeFromTarkov"] = "Unity Garbage Collector 4096MB | P-Cores Scheduling | RAM Clean Hook",
        };

    /// <summary>
    /// Devuelve el nombre de la llave del icono XAML para el identificador del juego.
    /// Todos los juegos usan el icono genérico del gamepad estilizado.
    /// </summary>
    public static string IconFor(string gameId) => GenericIconKey;

    /// <summary>
    /// Obtiene la cadena descriptiva de ajustes competitivos de la tarjeta.
    /// </summary>
    public static string DetailsFor(string gameId)
    {
        // A null id is checked first because Dictionary.TryGetValue throws on a null key.
        return gameId is not null && Details.TryGetValue(gameId, out var details)
            ? details
            : DefaultDetails;
    }
}
