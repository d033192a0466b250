namespace JaldeZo.Core.Models;

/// <summary>
/// Contiene los restos encontrados en el sistema de ficheros tras la purga oficial.
/// </summary>
public record FileSystemResiduals
{
    /// <summary>
    /// Both lists are required; an empty list means nothing of that kind was found.
    /// </summary>
    public required IReadOnlyList<string> Directories { get; init; }
    public required IReadOnlyList<string> Files { get; init; }
    public long TotalSizeBytes { get; init; }
}
