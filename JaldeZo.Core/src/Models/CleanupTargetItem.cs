namespace JaldeZo.Core.Models;

/// <summary>
/// An individual item discovered during a cleanup scan.
/// </summary>
public record CleanupTargetItem
{
    /// <summary>Gets the file or directory path.</summary>
    public required string Path { get; init; }

    /// <summary>Gets the size in bytes.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>Gets the category this item belongs to.</summary>
    public required CleanupCategory Category { get; init; }

    /// <summary>Gets the last-modified timestamp.</summary>
    public DateTime LastModified { get; init; }

    /// <summary>Gets whether this item is a directory.</summary>
    public bool IsDirectory { get; init; }

    /// <summary>Gets a human-readable description of this item.</summary>
    public string? Description { get; init; }

    /// <summary>Gets whether this item is selected for deletion.</summary>
    public bool IsSelected { get; init; } = true;
}
