/*
 * Turns the results of a close run into programs that can be reopened, launches the chosen ones,
 * and stores the marked paths in the settings store. A candidate starts marked when its path is
 * among the paths SaveProfile stored, compared without regard to case. This lets earlier choices
 * carry over to the next run.
 */
namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// Qué programas se ofrecen para volver a abrir tras el Modo Cierre Cero y cuáles se recuerdan marcados
/// (<see cref="ZeroModeSettings.ReopenPaths"/>).
/// </summary>
public sealed class ReopenProfile
{
    private readonly IZeroModeSettingsStore _settings;
    private readonly Func<string, bool> _fileExists;
    private readonly IProgramLauncher _launcher;
    private readonly string _windowsDirectory;

    public ReopenProfile(IZeroModeSettingsStore settings, Func<string, bool> fileExists, IProgramLauncher launcher, string windowsDirectory)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _fileExists = fileExists ?? throw new ArgumentNullException(nameof(fileExists));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        // A null directory becomes empty, which makes IsUnderWindows false for every path.
        _windowsDirectory = windowsDirectory ?? string.Empty;
    }

    /// <summary>
    /// Una candidata por app de usuario cerrada (o forzada) cuyo ejecutable existe fuera de Windows; viene
    /// marcada si la última vez se reabrió.
    /// </summary>
    public IReadOnlyList<ReopenCandidate> BuildCandidates(IReadOnlyList<ZeroModeProcessResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        var remembered = new HashSet<string>(_settings.Load().ReopenPaths, StringComparer.OrdinalIgnoreCase);
        // Keeps closed or forced results in the three user-facing categories and reduces each app
        // group to one result, preferring the result whose program key equals the group key. It
        // then drops empty paths, paths under Windows and missing files, and removes duplicate
        // paths ignoring case. For example, a group of three results where none has a matching
        // program key is represented by its first result.
        return results
            .Where(r => r.Outcome is ZeroModeOutcome.Closed or ZeroModeOutcome.ForcedClosed
                && r.Process.Category is ZeroModeCategory.UserProgram or ZeroModeCategory.GameLauncher or ZeroModeCategory.CloudSync)
            .GroupBy(r => r.Process.AppGroupKey)
            .Select(g => g.FirstOrDefault(r => r.Process.ProgramKey == g.Key) ?? g.First())
            .Where(r => r.Process.Process.ExecutablePath is { Length: > 0 } path && !IsUnderWindows(path) && _fileExists(path))
            .DistinctBy(r => r.Process.Process.ExecutablePath!, StringComparer.OrdinalIgnoreCase)
            .Select(r => new ReopenCandidate(
                r.Process.DisplayAppName,
                r.Process.Process.ExecutablePath!,
                r.Outcome == ZeroModeOutcome.ForcedClosed ? "Se forzó su cierre." : "Se cerró.",
                remembered.Contains(r.Process.Process.ExecutablePath!)))
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Vuelve a abrir cada candidata que sigue existiendo.</summary>
    public IReadOnlyList<ReopenResult> Reopen(IEnumerable<ReopenCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var results = new List<ReopenResult>();
        foreach (ReopenCandidate candidate in candidates)
        {
            // The file can disappear between building the list and reopening, so it is checked
            // again. Every candidate still gets exactly one result, in input order.
            if (!_fileExists(candidate.ExecutablePath))
            {
                results.Add(new ReopenResult(candidate, false, "El programa ya no existe en esa ruta."));
                continue;
            }

            bool launched = _launcher.TryLaunch(candidate.ExecutablePath, out string error);
            results.Add(new ReopenResult(candidate, launched, launched ? "Abierto." : "No se pudo abrir: " + error));
        }

        return results;
    }

    /// <summary>Recuerda las rutas marcadas para la próxima vez.</summary>
    public bool SaveProfile(IEnumerable<ReopenCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ZeroModeSettings settings = _settings.Load();
        // Only marked candidates are stored, so any previously saved path that is now unmarked or
        // absent is dropped. Paths are lower-cased and deduplicated.
        List<string> paths = candidates.Where(c => c.IsMarked)
            .Select(c => c.ExecutablePath.ToLowerInvariant()).Distinct().ToList();
        // The with-expression replaces only ReopenPaths and keeps the other loaded settings. The
        // store's error text is discarded.
        return _settings.TrySave(settings with { ReopenPaths = paths }, out _);
    }

    /// <summary>
    /// For a directory of C:\Windows\ the prefix becomes C:\Windows\ again after trimming and
    /// re-adding the separator. So C:\Windows\notepad.exe matches while C:\WindowsApps\x.exe does
    /// not.
    /// </summary>
    private bool IsUnderWindows(string path) =>
        _windowsDirectory.Length > 0 &&
        path.StartsWith(_windowsDirectory.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase);
}
