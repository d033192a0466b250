using System.Text.RegularExpressions;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Cómo reconocer la instalación de un juego: fragmentos de su nombre en "Agregar o quitar
/// programas" y los ejecutables que la confirman.
/// </summary>
public sealed record GameInstallSpec(
    IReadOnlyList<string> NameHints,
    IReadOnlyList<string> ExecutableNames,
    Regex? ExecutablePattern = null)
{
    /// <summary>True si el nombre mostrado contiene alguno de los fragmentos (sin distinguir mayúsculas).</summary>
    public bool MatchesName(string displayName) =>
        !string.IsNullOrWhiteSpace(displayName)
        && NameHints.Any(h => displayName.Contains(h, StringComparison.OrdinalIgnoreCase));

    /// <summary>True si el archivo es uno de los ejecutables del juego.</summary>
    public bool IsGameExecutable(string fileName) =>
        ExecutableNames.Any(e => string.Equals(e, fileName, StringComparison.OrdinalIgnoreCase))
        || (ExecutablePattern?.IsMatch(fileName) ?? false);
}
