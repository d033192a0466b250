namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Groups debloat items for selection and display.
/// </summary>
public enum DebloatCategory
{
    Bloatware,
    Telemetry,
    ArtificialIntelligence,
    Animations,
    SuperfluousServices,
    Gamer
}
