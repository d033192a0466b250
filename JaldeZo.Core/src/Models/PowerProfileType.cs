/*
 * Five presets numbered 0 to 4, then aliases.
 */
namespace JaldeZo.Core.Models;

/// <summary>
/// Power profile presets.
/// </summary>
public enum PowerProfileType
{
    EcoMeetings = 0,
    Balanced = 1,
    GamerUltimate = 2,
    Custom = 3,
    HighPerformance = 4,
    /// <summary>
    /// Eco and PowerSaver equal EcoMeetings; Gamer and UltimatePerformance equal GamerUltimate.
    /// </summary>
    Eco = EcoMeetings,
    PowerSaver = EcoMeetings,
    Gamer = GamerUltimate,
    UltimatePerformance = GamerUltimate,
}
