namespace JaldeZo.Core.Models;

/// <summary>
/// Informe de la limpieza de paquetes antiguos.
/// </summary>
public record DriverCleanResult
{
    public int RemovedCount { get; init; }
    public long FreedSizeBytes { get; init; }
    public bool Success { get; init; }
    /// <summary>
    /// Defaults to an empty list so callers can enumerate errors without a null check.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}
