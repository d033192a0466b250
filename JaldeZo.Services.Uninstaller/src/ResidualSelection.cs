/*
 * Holds residual registry keys, directories, files, scheduled tasks and services in five lists,
 * each defaulting to empty.
 */
using System.Collections.Generic;
namespace JaldeZo.Services.Uninstaller;

public sealed record ResidualSelection
{
    public IReadOnlyList<string> RegistryKeys { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Directories { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Files { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> ScheduledTasks { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Services { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Sums all five counts, so it is true only when every list is empty; for example, one file and
    /// nothing else gives 1, so it is false.
    /// </summary>
    public bool IsEmpty => RegistryKeys.Count + Directories.Count + Files.Count + ScheduledTasks.Count + Services.Count == 0;
}
