/*
 * Finds where a game is installed by matching the display names of "Add or remove programs"
 * registry entries against a spec, then appending the launcher-reported folders from
 * LauncherInstallHints, and searching each candidate folder breadth-first for an executable the
 * spec accepts. RefreshSnapshot caches both lists under a lock for a few seconds, so calls to Find
 * in quick succession reuse one registry and disk read. Candidate folders are deduplicated
 * case-insensitively, and each one yields at most one hit, tagged with its source. Registry and
 * file system errors of the listed kinds are swallowed and treated as empty results.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Paso 3 del detector de juegos: las ubicaciones de instalación que reportan los
/// launchers y los hives de Uninstall. Localizar el ejecutable partiendo de un directorio conocido es
/// mucho más rápido y acierta biunívoco, a diferencia de recorrer todo un disco (full scan).
/// </summary>
public sealed class InstalledProgramsProbe
{
    /// <summary>
    /// The root is depth 0, so folders up to three levels below it are checked for executables, but
    /// folders at depth 3 are not expanded further.
    /// </summary>
    private const int MaxExeDepth = 3;
    /// <summary>
    /// This limit applies to one root and counts every dequeued folder, the root included.
    /// </summary>
    private const int MaxDirectoriesPerSearch = 3000;
    /// <summary>
    /// This is compared in milliseconds against Environment.TickCount64 in RefreshSnapshot.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(3);
    /// <summary>
    /// These are the 64-bit view, the 32-bit view and the per-user view, read in this order.
    /// </summary>
    private static readonly string[] UninstallRoots =
    [
        "HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
        "HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
        "HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
    ];

    /// <summary>
    /// Entradas del registro "Agregar o quitar programas" (DisplayName + InstallLocation).
    /// </summary>
    private readonly record struct UninstallEntry(string DisplayName, string Directory);

    private readonly IRegistryAccessor _registry;
    private readonly IFileSystemAccessor _fs;
    private readonly LauncherInstallHints _hints;
    private readonly object _gate = new();
    /// <summary>
    /// A value of -1 means no snapshot has been read yet; otherwise it holds the tick count of the
    /// last refresh.
    /// </summary>
    private long _stamp = -1;
    private IReadOnlyList<UninstallEntry> _entries = [];
    private IReadOnlyList<HintDirectory> _hintDirs = [];

    public InstalledProgramsProbe(IRegistryAccessor registry, IFileSystemAccessor fileSystem, string? programDataDir = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _fs = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _hints = new LauncherInstallHints(registry, fileSystem, programDataDir);
    }

    /// <summary>
    /// Encuentra los picos de instalación de un juego según el registro y las ubicaciones conocidas de launchers.
    /// </summary>
    public IReadOnlyList<InstalledGameHit> Find(GameInstallSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        RefreshSnapshot();

        // Uninstall entries are filtered by name, while hint folders are added without any name
        // check. The uninstall entries come first, so if both sources report the same folder it is
        // labelled "Uninstall".
        IEnumerable<HintDirectory> candidates =
            _entries.Where(e => spec.MatchesName(e.DisplayName))
                .Select(e => new HintDirectory(e.Directory, "Uninstall"))
                .Concat(_hintDirs);

        List<InstalledGameHit> hits = [];
        // Ignoring case means that "C:\Games\X" and "c:\games\x" are searched only once, and the
        // first label seen is kept.
        HashSet<string> searched = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string dir, string source) in candidates)
        {
            if (!searched.Add(dir))
            {
                continue;
            }

            // MatchInDirectory returns only the file name, so the hit records the candidate root
            // and the executable's name, not the subfolder where it was found.
            string? exe = FindExecutable(dir, spec);
            if (exe is not null)
            {
                hits.Add(new InstalledGameHit(dir, exe, source));
            }
        }

        return hits;
    }

    private void RefreshSnapshot()
    {
        lock (_gate)
        {
            // For example, with a stamp of 10000 and a current tick of 12500, the gap of 2500 is
            // below 3000, so the cached lists are reused; at 13000 they are read again.
            if (_stamp >= 0 && Environment.TickCount64 - _stamp < CacheLifetime.TotalMilliseconds)
            {
                return;
            }

            _entries = ReadUninstallEntries();
            _hintDirs = _hints.Collect();
            _stamp = Environment.TickCount64;
        }
    }

    [SuppressMessage("Design", "CA1031", Justification = "An unreadable registry hive/subkey is skipped, not fatal.")]
    private List<UninstallEntry> ReadUninstallEntries()
    {
        List<UninstallEntry> found = [];
        foreach (string root in UninstallRoots)
        {
            foreach (string sub in SafeSubKeys(root))
            {
                // Subkeys whose names start with "Steam App " are left out of the candidates
                // entirely.
                if (sub.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string key = $"{root}\\{sub}";
                string? displayName = SafeValue(key, "DisplayName")?.ToString();
                // Normalize strips quotes, turns a path ending in .exe into its folder, and
                // returns null for blank, UNC or unparsable values, so such entries are dropped.
                string? directory = InstallPathNormalizer.Normalize(SafeValue(key, "InstallLocation"));
                if (!string.IsNullOrWhiteSpace(displayName) && directory is not null)
                {
                    found.Add(new UninstallEntry(displayName.Trim(), directory));
                }
            }
        }

        return found;
    }

    private IReadOnlyList<string> SafeSubKeys(string key)
    {
        try
        {
            // A null result from the accessor is treated the same as having no subkeys.
            return _registry.GetSubKeyNames(key) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return [];
        }
    }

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

    /// <summary>
    /// Recorre el directorio de instalación en BFS acotado (profundidad y número de directorios) buscando
    /// el ejecutable. El tope evita escanear librerías enormes de Steam o Epic; si no aparece, el usuario usa "Buscar…".
    /// </summary>
    [SuppressMessage("Design", "CA1031", Justification = "Inaccessible subfolders are skipped, not fatal.")]
    private string? FindExecutable(string root, GameInstallSpec spec)
    {
        if (!_fs.DirectoryExists(root))
        {
            return null;
        }

        Queue<(string Dir, int Depth)> queue = new();
        queue.Enqueue((root, 0));

        // A counter limits the number of dequeues, not the size of the queue. For example, if a
        // root has 5000 direct subfolders, all of them are enqueued, but only the root and 2999 of
        // them are examined.
        for (int examined = 0; queue.Count > 0 && examined < MaxDirectoriesPerSearch; examined++)
        {
            (string dir, int depth) = queue.Dequeue();

            // Files are matched before the depth check, so executables inside depth-3 folders are
            // still found.
            string? match = MatchInDirectory(dir, spec);
            if (match is not null)
            {
                return match;
            }

            if (depth >= MaxExeDepth)
            {
                continue;
            }

            foreach (string sub in SafeDirectories(dir))
            {
                queue.Enqueue((sub, depth + 1));
            }
        }

        return null;
    }

    private string? MatchInDirectory(string dir, GameInstallSpec spec)
    {
        try
        {
            IEnumerable<string> files = _fs.GetFiles(dir, "*.exe", false) ?? [];
            // When several names are accepted, the one that sorts last wins. For example,
            // "game_x64.exe" beats "game.exe", because '_' sorts after '.'.
            return files
                .Select(f => Path.GetFileName(f))
                .Where(spec.IsGameExecutable)
                .OrderByDescending(n => n, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    [SuppressMessage("Design", "CA1031", Justification = "Inaccessible subfolders are skipped, not fatal.")]
    private IReadOnlyList<string> SafeDirectories(string dir)
    {
        try
        {
            // The listing is non-recursive, since depth is tracked by the breadth-first queue.
            return _fs.GetDirectories(dir, "*", false) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
