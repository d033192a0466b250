namespace JaldeZo.Core.Models;

/// <summary>
/// Representa un dispositivo del sistema con un controlador desactualizado disponible.
/// </summary>
public record DriverUpdateInfo
{
    public required string DeviceName { get; init; }
    public string? HardwareId { get; init; }
    public string? InstalledVersion { get; init; }
    public string? AvailableVersion { get; init; }
    public required string UpdateSource { get; init; }

    // ── Propiedades para Windows Update (ScanResult) ──
    public string? Title { get; init; }
    /// <summary>
    /// Only filled for updates found through Windows Update; other sources leave it null.
    /// </summary>
    public string? SourceUrl { get; init; }
}
