using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ViewModels;

/// <summary>Fila de la pestaña de seguridad: un proceso sospechoso tal como lo vio el escaneo.</summary>
public sealed class SecurityProcessViewModel
{
    public int ProcessId { get; init; }
    public string ProcessName { get; init; } = string.Empty;
    /// <summary>Nombre del nivel de amenaza (enum) para volver a interpretarlo.</summary>
    public string ThreatLevel { get; init; } = string.Empty;
    public string? ThreatLevelFormatted { get; init; }
    public StatusSeverity ThreatSeverity { get; init; }
    public string SignatureText { get; init; } = string.Empty;
    public string AnomaliesText { get; init; } = string.Empty;
    public string? ExecutablePath { get; init; }
    /// <summary>Identidad capturada en el escaneo; null si no se pudo confirmar (la fila no se puede terminar).</summary>
    public ProcessIdentity? Identity { get; init; }
}
