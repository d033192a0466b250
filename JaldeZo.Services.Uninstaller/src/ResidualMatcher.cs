using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Política pura, sin I/O, del barrido de residuos del registro. Decide si una clave
/// candidata es residuo de la aplicación desinstalada a partir de los datos conocidos
/// <em>antes</em> de desinstalar: nombre, publisher, ruta de instalación y los GUID del
/// producto.
///
/// - Nombre: el núcleo del nombre de la clave coincide exactamente con el de la app.
/// - Carpeta del editor: el núcleo coincide con el del publisher; los llamantes solo
///   eligen dentro de ella los hijos que <em>también</em> llevan el nombre de la app.
/// - Ruta de instalación y GUID: pruebas adicionales para entradas de Uninstall.
///
/// La denylist de seguridad (proteger contenedores compartidos) es una ley aparte:
/// <see cref="RegistryKeyGuard"/>.
/// </summary>
public sealed class ResidualMatcher
{
    /// <summary>
    /// Longitud mínima del núcleo (letras y dígitos, con al menos una letra) para que un
    /// nombre sea utilizable en la comparación.
    /// </summary>
    public const int MinCoreLength = 4;

    // Palabras demasiado comunes para identificar por sí solas una aplicación o un editor.
    private static readonly HashSet<string> GenericWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "java", "office", "update", "updates", "intel", "microsoft", "windows", "software",
        "driver", "drivers", "setup", "install", "installer", "runtime", "runtimes", "service",
        "services", "tools", "tool", "common", "program", "programs", "application", "applications",
        "apps", "app", "graphics", "redistributable", "framework", "library", "libraries", "system",
        "data", "cache", "temp", "base", "core", "version", "client", "server", "manager", "helper",
        "launcher", "player", "corporation", "corp", "inc", "llc", "ltd", "limited", "gmbh",
        "company", "co", "the", "for", "and", "of", "en", "us",
    };

    private static readonly Regex VersionPattern = new(
        @"\bv?\d+(\.\d+)+\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ArchPattern = new(
        @"\(?\b(x86|x64|amd64|win32|win64|\d{2}[- ]?bit)\b\)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex MarkPattern = new(@"\((r|tm|c)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Frontera CamelCase: «FooBar» -> «Foo Bar».
    private static readonly Regex CamelBoundary = new(
        @"(?<=[a-z0-9])(?=[A-Z])", RegexOptions.CultureInvariant);

    private static readonly Regex NonAlnum = new(@"[^\p{L}\p{N}]+", RegexOptions.CultureInvariant);

    private readonly HashSet<string> _publisherTokens;
    private readonly string _publisherCore;
    private readonly string _appCore;
    private readonly string? _installLocation;
    private readonly HashSet<string> _guids;

    /// <summary>
    /// <paramref name="appName"/> es el nombre canónico de la app. Los tres últimos
    /// parámetros proceden de la entrada de Uninstall <em>antes</em> de desinstalar; son
    /// pruebas adicionales para una entrada que no casa por nombre.
    /// </summary>
    public ResidualMatcher(
        string appName, string? publisher = null, string? installLocation = null,
        IEnumerable<string>? guids = null)
    {
        if (string.IsNullOrWhiteSpace(appName))
        {
            throw new ArgumentException("Application name cannot be empty.", nameof(appName));
        }

        _publisherTokens = new HashSet<string>(Tokenize(publisher), StringComparer.OrdinalIgnoreCase);
        // Generic words are removed from the publisher core. For example, "Acme Corp" gives
        // "acme".
        _publisherCore = BuildCore(Tokenize(publisher).Where(t => !GenericWords.Contains(t)));
        // Publisher tokens are removed from the app core, so "Acme Studio" by "Acme Inc" gives
        // "studio". The candidate is stripped the same way in IsNameMatch.
        _appCore = BuildCore(Tokenize(appName)
            .Where(t => !GenericWords.Contains(t) && !_publisherTokens.Contains(t)));
        _installLocation = NormalizePath(installLocation);
        _guids = new HashSet<string>(
            (guids ?? []).Select(NormalizeGuid).Where(g => g.Length > 0), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falso si el nombre se reduce íntegro a GenericWords o a tokens del editor
    /// (p. ej. «Tools»); entonces ningún nombre de clave casa por nombre.
    /// </summary>
    public bool HasUsableName => _appCore.Length > 0;

    /// <summary>
    /// El nombre de la clave es el de la app: su núcleo, sin palabras genéricas ni tokens del
    /// editor, coincide exactamente con el de la app. Si la app no tiene núcleo utilizable,
    /// nada casa aquí.
    /// </summary>
    public bool IsNameMatch(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate) || _appCore.Length == 0)
        {
            return false;
        }

        string core = BuildCore(
            Tokenize(candidate).Where(t => !GenericWords.Contains(t) && !_publisherTokens.Contains(t)));
        // Coincidencia exacta del núcleo: un nombre más largo no casa.
        return string.Equals(core, _appCore, StringComparison.Ordinal);
    }

    /// <summary>Nombre de carpeta bajo SOFTWARE que es la del editor.</summary>
    public bool IsPublisherFolder(string? candidate)
    {
        return !string.IsNullOrWhiteSpace(candidate) && _publisherCore.Length > 0 &&
               string.Equals(BuildCore(Tokenize(candidate)
                   .Where(t => !GenericWords.Contains(t))), _publisherCore, StringComparison.Ordinal);
    }

    /// <summary>La ruta de instalación registrada es la propia de la app.</summary>
    public bool IsInstallLocation(string? path)
    {
        string? normalized = NormalizePath(path);
        return _installLocation is not null && normalized is not null &&
               string.Equals(normalized, _installLocation, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// El nombre de la clave es uno de los GUID del producto (con o sin llaves, sin
    /// distinguir mayúsculas).
    /// </summary>
    public bool IsGuid(string? candidate)
    {
        string normalized = NormalizeGuid(candidate);
        return normalized.Length > 0 && _guids.Contains(normalized);
    }

    internal static string NormalizeGuid(string? value) =>
        (value ?? string.Empty).Trim().Trim('{', '}').Trim().ToLowerInvariant();

    internal static string? NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // GetFullPath resolves a relative path against the current directory. Trailing
            // separators are trimmed so "C:\App\" equals "C:\App".
            return System.IO.Path.GetFullPath(path.Trim())
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            // An unparseable path becomes null, and null never matches in IsInstallLocation.
            return null;
        }
    }

    // Une los tokens; el núcleo solo vale si tiene alguna letra y al menos MinCoreLength
    // caracteres.
    private static string BuildCore(IEnumerable<string> tokens)
    {
        string joined = string.Concat(tokens);
        // For example, "7zip" is valid because it has 4 characters and a letter, while "abc" and
        // "2024" give empty.
        return joined.Any(char.IsLetter) && joined.Length >= MinCoreLength ? joined : string.Empty;
    }

    // Quita números de versión, sufijos de arquitectura y marcas (R)/(TM)/(C), separa
    // CamelCase y devuelve los tokens alfanuméricos en minúscula.
    private static IEnumerable<string> Tokenize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        // Versions go first, so "v2.1" is not split into stray tokens; the CamelCase split runs
        // after the marks are removed.
        string stripped = VersionPattern.Replace(text, " ");
        stripped = ArchPattern.Replace(stripped, " ");
        stripped = MarkPattern.Replace(stripped, " ");
        stripped = CamelBoundary.Replace(stripped, " ");

        return NonAlnum.Split(stripped).Where(t => t.Length > 0).Select(t => t.ToLowerInvariant()).ToArray();
    }
}
