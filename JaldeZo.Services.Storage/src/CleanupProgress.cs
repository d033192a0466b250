/*
 * Immutable snapshot of cleanup progress: item counts, current path and bytes cleaned.
 */
namespace JaldeZo.Services.Storage;

public sealed record CleanupProgress(int Processed, int Total, string? CurrentPath, long BytesCleaned);
