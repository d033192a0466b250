/*
 * The immutable outcome of backing up one category, with a success flag, destination, file and
 * byte counts, item lists and duration. The lists default to empty, and CompletedAt defaults to
 * the UTC time at construction.
 */
namespace JaldeZo.Core.Models;

public record UserDataBackupResult
{
    public required BackupCategory Category { get; init; }
    public required bool Success { get; init; }
    public required string DestinationPath { get; init; }
    public int FilesCopied { get; init; }
    public long BytesTransferred { get; init; }
    public IReadOnlyList<string> DiscoveredItems { get; init; } = [];
    public IReadOnlyList<string> CopiedFiles { get; init; } = [];
    public IReadOnlyList<string> Errors { get; init; } = [];
    public TimeSpan Duration { get; init; }
    public DateTime CompletedAt { get; init; } = DateTime.UtcNow;
}
