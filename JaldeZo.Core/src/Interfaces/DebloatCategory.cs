/*
 * Debloat categories; the later members are aliases sharing earlier values, so Copilot and
 * AiCopilot equal ArtificialIntelligence.
 */
namespace JaldeZo.Core.Interfaces;

public enum DebloatCategory
{
    Bloatware,
    Telemetry,
    ArtificialIntelligence,
    Animations,
    SuperfluousServices,
    Gamer,
    Application = Bloatware,
    PreinstalledApps = Bloatware,
    BuiltInApps = Bloatware,
    Services = SuperfluousServices,
    Copilot = ArtificialIntelligence,
    AiCopilot = ArtificialIntelligence,
    GamingMode = Gamer,
}
