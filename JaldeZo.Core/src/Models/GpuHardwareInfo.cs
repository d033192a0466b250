/*
 * Records holding a GPU's name, vendor and driver version, and the outcome of applying a GPU
 * optimizer with its backup path, reversibility and applied tweaks.
 */
namespace JaldeZo.Core.Models;

/// <summary>
/// Dati hardware della GPU.
/// </summary>
public record GpuHardwareInfo
{
    public required string GpuName { get; init; }
    public required string Vendor { get; init; }
    public required string DriverVersion { get; init; }
    /// <summary>
    /// The vendor match is exact but ignores case, so "nvidia" counts while "NVIDIA Corporation"
    /// does not.
    /// </summary>
    public bool IsNvidia => Vendor.Equals("NVIDIA", StringComparison.OrdinalIgnoreCase);
    public bool IsAmd => Vendor.Equals("AMD", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Risultato dell'applicazione di un ottimizzatore GPU.
/// </summary>
public record GpuOptimizationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? BackupPath { get; init; }
    public bool IsReversible { get; init; }
    public IReadOnlyList<string> TweaksApplied { get; init; } = Array.Empty<string>();

    public GpuOptimizationResult() { }

    public GpuOptimizationResult(bool success, string message, string? backupPath, bool isReversible, IReadOnlyList<string>? tweaks = null)
    {
        Success = success;
        Message = message;
        BackupPath = backupPath;
        IsReversible = isReversible;
        // A null tweak list becomes an empty array, so this constructor never leaves TweaksApplied
        // null.
        TweaksApplied = tweaks ?? Array.Empty<string>();
    }
}
