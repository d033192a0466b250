/*
 * For a game in the demanding catalog, finds its config file through GameConfigPathResolver and
 * builds engine tweaks whose pool size depends on VRAM. It reports each tweak alongside the value
 * currently in the file. Writing groups the tweaks by file, backs up the original through
 * GameBackupStore before the first change to each file, and then edits the file as INI or JSON.
 * Rollback restores every backup kept for the game. Engine detection is separate and only checks
 * for marker files under the install folder.
 */
using System.Text.Json;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Optimizador de configuración por motor para los juegos exigentes del catálogo: propone los
/// ajustes del motor con el valor actual del archivo, los aplica con respaldo previo del
/// original y los revierte desde ese respaldo.
/// </summary>
public sealed class GameConfigOptimizerService : IGameConfigOptimizer
{
    private readonly IFileSystemAccessor _fs;
    private readonly GameConfigPathResolver _resolver;
    private readonly GameBackupStore _backupStore;
    /// <summary>
    /// Returns VRAM in MB, or null when unknown. It is called on every analysis, so the pool size
    /// follows the current value.
    /// </summary>
    private readonly Func<long?> _vramMb;

    public GameConfigOptimizerService(
        IFileSystemAccessor fileSystem,
        IGamePathResolver paths,
        GameBackupLocation backupLocation,
        Func<long?>? vramMb = null)
    {
        _fs = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _resolver = new GameConfigPathResolver(fileSystem, paths ?? throw new ArgumentNullException(nameof(paths)));
        _backupStore = new GameBackupStore(fileSystem, backupLocation ?? throw new ArgumentNullException(nameof(backupLocation)));
        // The default callback always yields null, which makes PoolSizeMb fall back to the
        // conservative size.
        _vramMb = vramMb ?? (() => null);
    }

    /// <inheritdoc />
    public Task<GameEngineType> DetectEngineTypeAsync(string gameInstallPath, CancellationToken ct = default)
    {
        bool Has(string relative) => _fs.FileExists(Path.Combine(gameInstallPath, relative));
        bool HasDir(string relative) => _fs.DirectoryExists(Path.Combine(gameInstallPath, relative));

        // The first match wins, so a folder holding both UnityPlayer.dll and Engine\Binaries is
        // reported as Unity. RedEngine needs both bin\x64 and archive. A blank path returns Custom
        // without touching the file system.
        GameEngineType engine = string.IsNullOrWhiteSpace(gameInstallPath) ? GameEngineType.Custom
            : Has("UnityPlayer.dll") ? GameEngineType.Unity
            : Has("re_chunk_000.pak") ? GameEngineType.CapcomREEngine
            : HasDir(Path.Combine("Engine", "Binaries")) ? GameEngineType.UnrealEngine5
            : HasDir(Path.Combine("bin", "x64")) && HasDir("archive") ? GameEngineType.RedEngine
            : GameEngineType.Custom;
        return Task.FromResult(engine);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<GameConfigTweakDefinition>> AnalyzeOptimizationsAsync(
        string gameId, string gameInstallPath, CancellationToken ct = default)
    {
        var profile = DemandingGameProfiles.FindById(gameId);
        var target = profile is null ? null : _resolver.Resolve(profile, gameInstallPath);
        // An unknown game id, or a config file the resolver can't locate, yields an empty list
        // instead of an error.
        if (profile is null || target is null)
        {
            return [];
        }

        var tweaks = GameConfigTweakCatalog.Build(profile.EngineType, target.FullPath, PoolSizeMb());
        // A missing file, or a read that returns null, is treated as empty text, so every
        // PreviousValue becomes an empty string.
        string content = target.Exists ? await _fs.ReadAllTextAsync(target.FullPath, ct).ConfigureAwait(false) ?? string.Empty : string.Empty;
        // Each tweak is copied with only PreviousValue replaced, and a value not found in the file
        // becomes an empty string.
        return tweaks.Select(t => t with { PreviousValue = CurrentValue(target.FullPath, content, t) ?? string.Empty }).ToList();
    }

    /// <inheritdoc />
    public async Task<int> ApplyOptimizationsAsync(
        string gameId, string gameInstallPath, IReadOnlyList<GameConfigTweakDefinition> tweaks, CancellationToken ct = default) =>
        (await ApplyWithReportAsync(gameId, gameInstallPath, tweaks, ct).ConfigureAwait(false)).AppliedTweaks;

    /// <summary>
    /// Aplica los ajustes agrupados por archivo: respaldo del original, edición INI o JSON y
    /// escritura. Un archivo que falla no impide los demás; cada uno tiene su resultado.
    /// </summary>
    public async Task<GameApplyReport> ApplyWithReportAsync(
        string gameId, string gameInstallPath, IReadOnlyList<GameConfigTweakDefinition> tweaks, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(tweaks);
        var results = new List<GameFileApplyResult>();
        // Paths are made absolute and grouped case-insensitively, so tweaks aimed at the same file
        // are merged into a single read and write. Relative paths are joined to the install folder
        // unless that folder is empty.
        foreach (var file in tweaks.GroupBy(t => FullPathOf(t.TargetFileRelativePath, gameInstallPath), StringComparer.OrdinalIgnoreCase))
        {
            // Cancellation is checked only between files.
            ct.ThrowIfCancellationRequested();
            if (file.Key.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                // No editor here understands XML; writing INI lines into it would break the file.
                results.Add(new GameFileApplyResult(file.Key, 0, false, "Formato de configuración no compatible (XML)."));
                continue;
            }

            try
            {
                // A missing file starts as empty text, so the INI editor builds it from scratch
                // and the JSON editor starts from an empty object.
                string content = _fs.FileExists(file.Key)
                    ? await _fs.ReadAllTextAsync(file.Key, ct).ConfigureAwait(false) ?? string.Empty
                    : string.Empty;
                string updated = Edit(file.Key, content, file.ToList(), out int applied);
                // The backup is ensured before the directory is created and the file is written,
                // which is what lets rollback recover the untouched original. Unchanged text
                // writes nothing and takes no backup.
                if (!string.Equals(updated, content, StringComparison.Ordinal))
                {
                    await _backupStore.EnsureOriginalBackupAsync(gameId, file.Key, ct).ConfigureAwait(false);
                    string? dir = Path.GetDirectoryName(file.Key);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        _fs.CreateDirectory(dir);
                    }

                    await _fs.WriteAllTextAsync(file.Key, updated, ct).ConfigureAwait(false);
                }
                else
                {
                    // When the text did not change, the count is reset to 0 even if the editor
                    // reported matches.
                    applied = 0;
                }

                results.Add(new GameFileApplyResult(file.Key, applied, true, null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                // Only these exception types become per-file failures, and the loop moves on to
                // the next file. Any other exception leaves the method.
                results.Add(new GameFileApplyResult(file.Key, 0, false, ex.Message));
            }
        }

        return new GameApplyReport(results);
    }

    /// <inheritdoc />
    public async Task<bool> RollbackOptimizationsAsync(string gameId, string gameInstallPath, CancellationToken ct = default)
    {
        var report = await _backupStore.RestoreAsync(gameId, ct).ConfigureAwait(false);
        // Restoring nothing counts as failure, so true needs at least one restored file and every
        // restore to have succeeded.
        return report.Results.Count > 0 && report.AllSucceeded;
    }

    /// <summary>La mitad de la VRAM, entre 1 y 8 GB; sin VRAM conocida, el tamaño conservador.</summary>
    private int PoolSizeMb() =>
        _vramMb() is long vram and > 0
            ? (int)Math.Clamp(vram / 2, 1024, 8192)
            : GameConfigTweakCatalog.ConservativePoolSizeMb;

    private static bool IsJson(string path) => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);

    private static string FullPathOf(string target, string installDir) =>
        Path.IsPathRooted(target) || string.IsNullOrEmpty(installDir) ? target : Path.Combine(installDir, target);

    private static string Edit(string path, string content, IReadOnlyList<GameConfigTweakDefinition> tweaks, out int applied)
    {
        if (IsJson(path))
        {
            // JSON files go entirely to JsonConfigEditor, with empty content replaced by "{}" so
            // there is an object to edit.
            return JsonConfigEditor.Apply(content.Length == 0 ? "{}" : content, tweaks, out applied);
        }

        applied = 0;
        foreach (var section in tweaks.GroupBy(t => t.Section, StringComparer.OrdinalIgnoreCase))
        {
            // Each key may appear only once per section, compared case-insensitively, or
            // ToDictionary throws.
            var values = section.ToDictionary(t => t.Key, t => t.Value, StringComparer.OrdinalIgnoreCase);
            // Counts from each section are added together. For example, 2 keys changed in [Video]
            // and 1 in [Audio] gives applied = 3.
            content = IniTextEditor.SetSectionValues(content, section.Key, values, out int count);
            applied += count;
        }

        return content;
    }

    private static string? CurrentValue(string path, string content, GameConfigTweakDefinition tweak)
    {
        // Empty content can hold no value, so the parser is skipped.
        if (content.Length == 0)
        {
            return null;
        }

        if (IsJson(path))
        {
            return JsonConfigEditor.TryGetValue(content, tweak.Key);
        }

        bool inSection = false;
        // Splitting on '\n' and then trimming also removes the '\r' of CRLF files. Lines before
        // the first section header never match, because inSection starts false.
        foreach (var raw in content.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inSection = string.Equals(line[1..^1].Trim(), tweak.Section, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            int eq = line.IndexOf('=');
            // eq > 0 skips lines that start with '='. The first matching key in the matching
            // section wins: in "[Video]\nFrameRate = 144" with section "video" and key
            // "framerate", the method returns "144".
            if (inSection && eq > 0 && string.Equals(line[..eq].Trim(), tweak.Key, StringComparison.OrdinalIgnoreCase))
            {
                return line[(eq + 1)..].Trim();
            }
        }

        return null;
    }
}
