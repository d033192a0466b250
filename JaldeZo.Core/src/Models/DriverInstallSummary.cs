namespace JaldeZo.Core.Models;

/// <summary>
/// Resumen final de todas las instalaciones.
/// </summary>
public record DriverInstallSummary
{
    public int InstalledCount { get; init; }
    public int FailedCount { get; init; }
    public bool RequiresReboot { get; init; }
    /// <summary>
    /// Empty by default, so a summary built without titles still enumerates safely.
    /// </summary>
    public IReadOnlyList<string> InstalledTitles { get; init; } = Array.Empty<string>();
    public string Message { get; init; } = string.Empty;
}
