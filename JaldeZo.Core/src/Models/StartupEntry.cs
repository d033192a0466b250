/*
 * Holds one startup program entry; Name and Command must be set at creation, and the formatted
 * properties turn its enabled flag and impact level into Spanish display text.
 */
namespace JaldeZo.Core.Models;

public record StartupEntry
{
    public required string Name { get; init; }
    public required string Command { get; init; }
    public StartupScope Scope { get; init; }
    public StartupLocation Location { get; init; }
    public StartupImpact Impact { get; init; }
    /// <summary>
    /// An entry counts as enabled unless its initializer sets this false.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    public string Publisher { get; init; } = "Desconocido";
    public string FilePath { get; init; } = "";

    public string StatusFormatted => IsEnabled ? "Habilitado (Inicia con Windows)" : "Deshabilitado (Pausado)";
    
    /// <summary>
    /// Any impact other than High, Medium or Low gets the no-notable-impact text.
    /// </summary>
    public string ImpactFormatted => Impact switch
    {
        StartupImpact.High => "Alto (Ralentiza el inicio)",
        StartupImpact.Medium => "Medio (Impacto moderado)",
        StartupImpact.Low => "Bajo (Ligero)",
        _ => "Sin impacto notable"
    };
}
