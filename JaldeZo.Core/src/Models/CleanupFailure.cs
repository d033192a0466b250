namespace JaldeZo.Core.Models;

/// <summary>
/// Record of a single file that could not be deleted during cleanup.
/// </summary>
public record CleanupFailure(
    string Path,
    string Reason);
