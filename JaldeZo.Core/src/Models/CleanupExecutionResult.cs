namespace JaldeZo.Core.Models;

/// <summary>
/// Execution result of a cleanup run. Reports actual files/directories
/// that were deleted, failures, and total elapsed time.
/// </summary>
public record CleanupExecutionResult
{
    /// <summary>True if the cleanup ran without fatal errors (partial successes still count).</summary>
    public required bool Success { get; init; }
    
    /// <summary>Total bytes freed across all successfully deleted items.</summary>
    public required long BytesCleaned { get; init; }
    
    /// <summary>Number of individual FILES deleted (not directories).</summary>
    public required int FilesDeleted { get; init; }
    
    /// <summary>Number of DIRECTORIES deleted.</summary>
    public int DirectoriesDeleted { get; init; }
    
    /// <summary>List of files that could not be deleted.</summary>
    public IReadOnlyList<CleanupFailure> Failures { get; init; } = Array.Empty<CleanupFailure>();
    
    /// <summary>Summary error messages for the UI log panel.</summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    
    /// <summary>Total elapsed time.</summary>
    public TimeSpan Duration { get; init; }
}
