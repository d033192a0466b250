/*
 * Twenty-three game identifiers held as string constants, each value spelled exactly as its field
 * name.
 */
namespace JaldeZo.Core.Models;

/// <summary>
/// Stable game profile identifiers shared between optimizer profiles, steam path discovery,
/// and manifest binding.
/// </summary>
public static class GameProfileIds
{
    /// <summary>
    /// As const fields, these values are copied into each referencing assembly at compile time, so
    /// a changed value takes effect only after those assemblies are rebuilt.
    /// </summary>
    public const string CS2 = "CS2";
    /// <summary>
    /// Because each value matches its field name, nameof gives the same text as the constant; for
    /// example, nameof(Warzone) and Warzone are both "Warzone".
    /// </summary>
    public const string Warzone = "Warzone";
    public const string MarvelRivals = "MarvelRivals";
    public const string TheFinals = "TheFinals";
    public const string PUBG = "PUBG";
    public const string ApexLegends = "ApexLegends";
    public const string RocketLeague = "RocketLeague";
    public const string Fortnite = "Fortnite";
    public const string Valorant = "Valorant";
    public const string EASportsFC = "EASportsFC";
    public const string Rust = "Rust";
    public const string LeagueOfLegends = "LeagueOfLegends";
    public const string AimLab = "AimLab";
    public const string RainbowSixSiege = "RainbowSixSiege";
    public const string Overwatch2 = "Overwatch2";
    public const string Dota2 = "Dota2";
    public const string ArkSurvivalAscended = "ArkSurvivalAscended";
    public const string MonsterHunterWorld = "MonsterHunterWorld";
    public const string MonsterHunterWilds = "MonsterHunterWilds";
    public const string Cyberpunk2077 = "Cyberpunk2077";
    public const string EldenRing = "EldenRing";
    public const string BlackMythWukong = "BlackMythWukong";
    public const string EscapeFromTarkov = "EscapeFromTarkov";
}
