/*
 * Gathers candidate install folders from the Ubisoft and GOG registry hives, the Riot metadata
 * YAML files, and the EA app and Origin data files under the program data folder, tagging each
 * folder with a source label. Each source is a lazy iterator, and Collect runs them all in a fixed
 * order. Every raw path passes through InstallPathNormalizer, so only rooted, non-UNC folders are
 * returned. File reads are limited to small files, EA/Origin scanning is limited by file count and
 * depth, and access errors of the listed kinds become empty results.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

/// <summary>Una ubicación de instalación conocida, con la fuente que la reportó.</summary>
internal readonly record struct HintDirectory(string Directory, string Source);

/// <summary>
/// Descubre dónde están instalados los juegos de las tiendas a partir de lo que reportan sus
/// launchers en disco y sus hives de registro. Es rápido y acierta biunívoco (a diferencia de un
/// recorrido completo).
/// </summary>
internal sealed class LauncherInstallHints
{
    /// <summary>
    /// FilePathHints reads only files with these extensions, compared case-insensitively. Riot
    /// files are selected separately by the *.yaml pattern.
    /// </summary>
    private static readonly string[] HintExtensions =
        [".json", ".xml", ".ini", ".txt", ".yaml", ".yml", ".mfst", ".cfg"];

    // Ruta de instalación reportada por Riot Games en sus metadatos.
    private static readonly Regex RiotPath = new(
        @"product_install_full_path:\s*[""']?([^""'\r\n]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // Rutas absolutas sueltas (EA "Install Dir", Origin "<InstallPath>C:/...", Galaxy "path": "C:\\...").
    private static readonly Regex AnyRootedPath = new(
        @"[A-Za-z]:[\\/][^""'<>|&\r\n\0]*",
        RegexOptions.Compiled);

    /// <summary>
    /// The limit applies to one FilePathHints call and counts only files whose extension passes the
    /// filter.
    /// </summary>
    private const int MaxHintFiles = 300;
    /// <summary>
    /// This equals 65536 bytes. A larger file is read as an empty string and yields no paths.
    /// </summary>
    private const long MaxHintFileBytes = 64 * 1024;

    private readonly IRegistryAccessor _registry;
    private readonly IFileSystemAccessor _fs;
    private readonly string _programData;

    public LauncherInstallHints(IRegistryAccessor registry, IFileSystemAccessor fs, string? programDataDir)
    {
        _registry = registry;
        _fs = fs;
        // When no folder is given, the machine-wide common application data folder is used as the
        // base for the Riot, EA app and Origin paths.
        _programData = programDataDir ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    }

    public IReadOnlyList<HintDirectory> Collect()
    {
        // The collection expression drains every iterator here, so all registry and disk reads
        // happen during this call. Both the native and the WOW6432Node views are queried, and
        // duplicate folders are kept; InstalledProgramsProbe.Find removes them.
        return
        [
            .. RegistryHints("HKLM\\SOFTWARE\\WOW6432Node\\Ubisoft\\Launcher\\Installs", "InstallDir", "Ubisoft"),
            .. RegistryHints("HKLM\\SOFTWARE\\Ubisoft\\Launcher\\Installs", "InstallDir", "Ubisoft"),
            .. RegistryHints("HKLM\\SOFTWARE\\WOW6432Node\\GOG.com\\Games", "path", "GOG"),
            .. RegistryHints("HKLM\\SOFTWARE\\GOG.com\\Games", "path", "GOG"),
            ..RiotHints(),
            ..FilePathHints(Path.Combine(_programData, "EA Desktop", "InstallData"), "EA app"),
            ..FilePathHints(Path.Combine(_programData, "Origin", "LocalContent"), "Origin")
        ];
    }

    /// <summary>Picos derivados de los subkeys de un hive de instalaciones (p. ej. Ubisoft, GOG).</summary>
    [SuppressMessage("Design", "CA1031", Justification = "Unreadable subkeys are skipped.")]
    private IEnumerable<HintDirectory> RegistryHints(string root, string valueName, string source)
    {
        foreach (string sub in SafeSubKeys(root))
        {
            // A missing value comes back as null, Normalize turns it into null, and the subkey is
            // skipped.
            object? raw = SafeValue($"{root}\\{sub}", valueName);
            string? dir = InstallPathNormalizer.Normalize(raw);
            if (dir is not null)
            {
                yield return new HintDirectory(dir, source);
            }
        }
    }

    /// <summary>Riot reporta la ruta de cada producto en <c>Riot Games/Metadata/&lt;producto&gt;/*.yaml</c>.</summary>
    [SuppressMessage("Design", "CA1031", Justification = "Unreadable metadata files are skipped.")]
    private IEnumerable<HintDirectory> RiotHints()
    {
        // Only one level of product folders is listed, and only the YAML files directly inside
        // each of them are read.
        string metadata = Path.Combine(_programData, "Riot Games", "Metadata");
        foreach (string productDir in SafeDirs(metadata))
        {
            foreach (string yaml in SafeFiles(productDir, "*.yaml"))
            {
                string text = ReadSmall(yaml);
                // Only the first match in each file is used. The capture stops at a quote or a
                // line break, and any trailing spaces are trimmed by Normalize.
                Match match = RiotPath.Match(text);
                if (match.Success)
                {
                    string? dir = InstallPathNormalizer.Normalize(match.Groups[1].Value);
                    if (dir is not null)
                    {
                        yield return new HintDirectory(dir, "Riot");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Extrae rutas absolutas de los ficheros de EA / Origin, que aparecen codificadas
    /// (<c>%3A%5C%5C</c>) o dentro de un valor <c>&lt;InstallPath&gt;</c>.
    /// </summary>
    [SuppressMessage("Design", "CA1031", Justification = "Unreadable hint files are skipped.")]
    private IEnumerable<HintDirectory> FilePathHints(string root, string source)
    {
        int files = 0;
        foreach (string file in EnumerateHintFiles(root, depth: 3))
        {
            // Because of the pre-increment, files 1 to 300 are processed and the 301st ends the
            // enumeration.
            if (++files > MaxHintFiles)
            {
                yield break;
            }

            string text = ReadSmall(file);
            if (text.Contains("%3A", StringComparison.OrdinalIgnoreCase))
            {
                // Percent-decoding turns, for example, "C%3A%5C%5CGames" into "C:\\Games", and the
                // replacement on the next line collapses that into "C:\Games".
                text = Uri.UnescapeDataString(text);
            }

            // A match runs from a drive letter until a quote, an angle bracket, a pipe, an
            // ampersand or a line break. For example, "<InstallPath>C:/Games/X/</InstallPath>"
            // yields "C:/Games/X/", which Normalize then turns into "C:\Games\X".
            MatchCollection matches = AnyRootedPath.Matches(text.Replace("\\\\", "\\"));
            foreach (Match match in matches)
            {
                string? dir = InstallPathNormalizer.Normalize(match.Value.TrimEnd(',', ' ', ';'));
                if (dir is not null)
                {
                    yield return new HintDirectory(dir, source);
                }
            }
        }
    }

    /// <summary>
    /// With a depth of 3, files in the root and in up to three levels of subfolders are returned,
    /// each folder's files before its subfolders.
    /// </summary>
    private IEnumerable<string> EnumerateHintFiles(string root, int depth)
    {
        foreach (string file in SafeFiles(root, "*"))
        {
            if (HintExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
            {
                yield return file;
            }
        }

        // This check comes after the files are yielded, so the files of the deepest level are
        // still included.
        if (depth <= 0)
        {
            yield break;
        }

        foreach (string sub in SafeDirs(root))
        {
            foreach (string file in EnumerateHintFiles(sub, depth - 1))
            {
                yield return file;
            }
        }
    }

    [SuppressMessage("Design", "CA1031", Justification = "Unreadable files return an empty document.")]
    private string ReadSmall(string file)
    {
        try
        {
            // The size is checked before reading, and the asynchronous read is waited on
            // synchronously. A null result becomes an empty string.
            return _fs.GetFileSize(file) > MaxHintFileBytes
                ? string.Empty
                : _fs.ReadAllTextAsync(file).GetAwaiter().GetResult() ?? string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    [SuppressMessage("Design", "CA1031", Justification = "Inaccessible directories are skipped.")]
    private IReadOnlyList<string> SafeDirs(string dir)
    {
        try
        {
            // Checking existence first means an absent launcher folder yields an empty list
            // without raising an exception.
            return _fs.DirectoryExists(dir)
                ? _fs.GetDirectories(dir, "*", false) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    [SuppressMessage("Design", "CA1031", Justification = "Inaccessible directories are skipped.")]
    private IReadOnlyList<string> SafeFiles(string dir, string pattern)
    {
        try
        {
            return _fs.DirectoryExists(dir)
                ? _fs.GetFiles(dir, pattern, false) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    [SuppressMessage("Design", "CA1031", Justification = "An unreadable subkey/value is skipped.")]
    private IReadOnlyList<string> SafeSubKeys(string key)
    {
        try
        {
            return _registry.GetSubKeyNames(key) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return [];
        }
    }

    [SuppressMessage("Design", "CA1031", Justification = "An unreadable subkey/value is skipped.")]
    private object? SafeValue(string key, string name)
    {
        try
        {
            return _registry.GetValue(key, name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }
}
