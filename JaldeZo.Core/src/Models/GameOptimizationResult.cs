/*
 * Immutable outcome of an optimization run: success flag, message, backup path and count of tweaks
 * applied.
 */
namespace JaldeZo.Core.Models;

public record GameOptimizationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string BackupPath { get; init; }
    public int TweaksApplied { get; init; }

    /// <summary>
    /// Leaves Message empty and BackupPath null until set through an initializer.
    /// </summary>
    public GameOptimizationResult() { }

    public GameOptimizationResult(bool success, string message, string backupPath, int tweaksApplied)
    {
        Success = success;
        Message = message;
        BackupPath = backupPath;
        TweaksApplied = tweaksApplied;
    }
}
