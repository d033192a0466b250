/*
 * Detects supported games on disk, checks whether their config files already carry this tool's
 * tweaks, and applies or rolls those tweaks back. Every public call starts from a full scan or
 * from FindGameAsync, which runs ResolveGamePaths to pick an install folder and a config path for
 * each game id, then reads the file and looks for marker settings. Applying goes through
 * DispatchOptimizationAsync. Engine-optimized ids go to the injected optimizer. The other ids go
 * to per-id editors that read the file or a template, edit the text and write it through
 * WriteConfigAsync, which backs up the original before the first change. The selected tweak ids
 * and the per-file report travel in AsyncLocal slots, which the report overloads set and clear
 * around the call. Restore tries the engine optimizer first, then the backup store, then a legacy
 * backup file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Models;
using JaldeZo.Core.Interfaces;
using JaldeZo.SafetyNet;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Servicio principal para optimizar ajustes internos de juegos compatibles.
/// 
/// SEGURIDAD DEL NEGOCIO:
/// - Solo modifica archivos de configuración de los juegos.
/// - Crea backups automáticos de los archivos originales antes de aplicar optimizaciones por primera vez.
/// - Permite restaurar la configuración original en cualquier momento.
/// </summary>
public sealed class GameOptimizerService : IGameOptimizerService
{
    /// <summary>
    /// Detects installs for DetectInstall and the resolvers. Besides Steam app lookups, it supplies
    /// the Epic-name and launcher lookups, the drive roots used for manual search, and the
    /// user-data config path read by ResolveCs2.
    /// </summary>
    private readonly ISteamLibraryLocator _steamLibraryLocator;
    private readonly IFileSystemAccessor _fileSystemAccessor;
    /// <summary>
    /// Read only in OptimizeWarzoneAsync, to size the renderer worker count.
    /// </summary>
    private readonly ICpuTopologyProvider _cpuTopologyProvider;
    private readonly IGamePathResolver _pathResolver;
    /// <summary>
    /// Optional. When it is null, engine-optimized ids get no preview and no per-tweak selection,
    /// and restore skips straight to the backup store. Applying one of those ids ends in the "not
    /// configured" outcome from OptimizeEngineGameAsync.
    /// </summary>
    private readonly IGameConfigOptimizer? _gameConfigOptimizer;
    /// <summary>
    /// Holds the originals that WriteConfigCoreAsync saves before a first change, and is the second
    /// restore source. Its per-game directory is also the backupPath returned to callers and the
    /// folder searched for legacy backups.
    /// </summary>
    private readonly GameBackupStore _backupStore;
    /// <summary>
    /// Resolves config paths for engine-optimized profiles. The per-id resolvers also use it to
    /// choose one file from a list of candidate paths.
    /// </summary>
    private readonly GameConfigPathResolver _configResolver;

    /// <summary>
    /// Shown as the "before" value of a preview row when the tweak has no previous value in the
    /// file.
    /// </summary>
    private const string NotDefined = "No definido en el archivo (el juego usa su valor por defecto)";
    /// <summary>
    /// Attached to every preview row, because rollback restores the whole file rather than single
    /// settings.
    /// </summary>
    private const string RevertNote =
        "No se puede deshacer ajuste por ajuste: se restaura el archivo completo a como estaba antes.";

    /// <summary>
    /// Shown once per preview, next to the list of choices.
    /// </summary>
    private const string RevertWarning =
        "Al revertir se restaura el archivo de configuración completo tal como estaba antes " +
        "de la primera optimización. Si después cambiaste opciones dentro del juego en ese " +
        "mismo archivo, esos cambios también se pierden.";

    /// <summary>
    /// Built once per instance. ScanSupportedGamesAsync returns games in this order, and
    /// FindGameAsync searches this list by id, ignoring case.
    /// </summary>
    private readonly IReadOnlyList<GameProfile> _supportedProfiles = GameProfileCatalog.BuildAll();

    // Las optimizaciones individuales pueden correr en paralelo para varios juegos,
    // así que la lista de ajustes marcados vive por flujo (AsyncLocal) y no en un campo
    // compartido, para no mezclar las elecciones de un juego con las de otro.
    private readonly AsyncLocal<IReadOnlyCollection<string>?> _selectedTweakIds = new();

    // El registro de archivos también es por flujo, y por la misma razón.
    private readonly AsyncLocal<List<GameFileOutcome>?> _fileLog = new();

    /// <summary>
    /// The first three dependencies are required and throw ArgumentNullException when null. The
    /// path resolver defaults to GamePathResolver. The config resolver and the backup store are
    /// built here from the same accessor and path resolver, so they share one view of the file
    /// system. Without a backup location, GameBackupLocation.CreateDefault derives one from the
    /// path resolver.
    /// </summary>
    public GameOptimizerService(
        ISteamLibraryLocator steamLibraryLocator,
        IFileSystemAccessor fileSystemAccessor,
        ICpuTopologyProvider cpuTopologyProvider,
        IGamePathResolver? pathResolver = null,
        IGameConfigOptimizer? gameConfigOptimizer = null,
        GameBackupLocation? backupLocation = null)
    {
        _steamLibraryLocator = steamLibraryLocator ?? throw new ArgumentNullException(nameof(steamLibraryLocator));
        _fileSystemAccessor = fileSystemAccessor ?? throw new ArgumentNullException(nameof(fileSystemAccessor));
        _cpuTopologyProvider = cpuTopologyProvider ?? throw new ArgumentNullException(nameof(cpuTopologyProvider));
        _pathResolver = pathResolver ?? new GamePathResolver();

        _gameConfigOptimizer = gameConfigOptimizer;
        _configResolver = new GameConfigPathResolver(_fileSystemAccessor, _pathResolver);

        // Initialize native SafetyNet backups store
        _backupStore = new GameBackupStore(
            _fileSystemAccessor,
            backupLocation ?? GameBackupLocation.CreateDefault(_pathResolver),
            false
        );
    }

    /// <summary>
    /// Extra relative folders for the manual-install search, keyed by GameId and ignoring case.
    /// ResolveEngineGame appends them after the CommonGameFolders candidates, so they are tried
    /// after those candidates.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ExtraManualFolders =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["EscapeFromTarkov"] = new[]
            {
                @"Battlestate Games\EFT (live)",
                @"Battlestate Games\EFT",
                "EFT (live)",
                "EFT"
            }
        };

    public Task<IReadOnlyList<DetectedGame>> ScanSupportedGamesAsync()
    {
        return ScanSupportedGamesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Scans profiles one at a time and checks cancellation before each. Every profile yields a
    /// DetectedGame, installed or not, so the list length equals the catalog size. Cancelling
    /// throws OperationCanceledException and discards the games already scanned.
    /// </summary>
    public async Task<IReadOnlyList<DetectedGame>> ScanSupportedGamesAsync(CancellationToken ct)
    {
        var results = new List<DetectedGame>();
        foreach (GameProfile profile in _supportedProfiles)
        {
            ct.ThrowIfCancellationRequested();
            results.Add(await ScanProfileAsync(profile, ct).ConfigureAwait(false));
        }

        return results;
    }

    public Task<GameOptimizationResult> ApplyOptimizationAsync(string gameId)
    {
        return ApplyOptimizationAsync(gameId, CancellationToken.None);
    }

    /// <summary>
    /// Turns an unknown id, a missing install, a failed config precondition and any exception other
    /// than cancellation into a failed result instead of throwing. OperationCanceledException still
    /// reaches the caller. The game is rescanned here, so the paths used are the ones on disk at
    /// call time.
    /// </summary>
    public async Task<GameOptimizationResult> ApplyOptimizationAsync(string gameId, CancellationToken ct)
    {
        DetectedGame? game = await FindGameAsync(gameId, ct).ConfigureAwait(false);
        if (game is null)
        {
            // An unknown id echoes the caller's string as given. Later messages use the profile's
            // display name instead.
            return new GameOptimizationResult(false, $"Juego con ID '{gameId}' no es compatible.", null, 0);
        }

        string name = game.GameProfile.DisplayName;
        // Computed before the checks, but only the results built after dispatch carry it. The
        // earlier failures return a null backup path.
        string backupPath = _backupStore.GameDirectory(game.GameProfile.Id);

        if (!game.IsInstalled)
        {
            return new GameOptimizationResult(false, $"{name} no está instalado.", null, 0);
        }

        string? configProblem = CheckConfigPrecondition(game);
        if (configProblem is not null)
        {
            return new GameOptimizationResult(false, configProblem, null, 0);
        }

        try
        {
            TweakOutcome outcome = await DispatchOptimizationAsync(game, ct).ConfigureAwait(false);

            // A handled run appends its warnings to the success text. For example, Done(5, ["w1",
            // "w2"]) gives "...Se ajustaron 5 parámetros. Avisos: w1 w2". An unhandled run uses
            // its first warning as the whole message.
            string warnings = outcome.Warnings.Count > 0
                ? " Avisos: " + string.Join(" ", outcome.Warnings)
                : string.Empty;

            return outcome.Handled
                ? new GameOptimizationResult(
                    true,
                    $"Optimización completada para {name}. Se ajustaron {outcome.Count} parámetros.{warnings}",
                    backupPath,
                    outcome.Count)
                : new GameOptimizationResult(
                    false,
                    outcome.Warnings.FirstOrDefault() ?? $"Optimización no implementada para {gameId}.",
                    backupPath,
                    0);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // IO failures from the editors arrive here after ReadOrTemplateAsync or
            // WriteConfigAsync has already logged the failed file, when a report log is active.
            return new GameOptimizationResult(false, $"Error al optimizar {name}: {ex.Message}", backupPath, 0);
        }
    }

    public Task<bool> RestoreOriginalConfigAsync(string gameId)
    {
        return RestoreOriginalConfigAsync(gameId, CancellationToken.None);
    }

    public async Task<bool> RestoreOriginalConfigAsync(string gameId, CancellationToken ct)
    {
        return (await RestoreOriginalConfigWithReportAsync(gameId, ct).ConfigureAwait(false)).AnyRestored;
    }

    /// <summary>
    /// Tries three sources in order and returns the first that yields something. First comes the
    /// engine optimizer's own rollback for engine-optimized ids, then the backup store's per-file
    /// originals, then a legacy original_*.bak file. Only an empty Results list from the store lets
    /// the legacy step run, so a store report holding only failures is returned as it is.
    /// </summary>
    public async Task<GameRollbackReport> RestoreOriginalConfigWithReportAsync(string gameId, CancellationToken ct)
    {
        if (_gameConfigOptimizer is not null && GameProfileCatalog.IsEngineOptimized(gameId))
        {
            DetectedGame? game = await FindGameAsync(gameId, ct).ConfigureAwait(false);
            // A profile that is not found stops here with false. An unknown install folder is
            // passed to the optimizer as an empty string.
            bool handled = game is not null &&
                await _gameConfigOptimizer
                    .RollbackOptimizationsAsync(gameId, game.InstallDirectory ?? string.Empty, ct)
                    .ConfigureAwait(false);

            if (handled)
            {
                // handled can be true only when game was found, so game is non-null here. The
                // report lists only the main config path, marked Restored.
                return new GameRollbackReport(new[]
                {
                    new GameFileRestoreResult(
                        game!.ConfigFilePath,
                        GameRestoreAction.Restored,
                        true,
                        null)
                });
            }
        }

        GameRollbackReport native = await _backupStore.RestoreAsync(gameId, ct).ConfigureAwait(false);
        if (native.Results.Count > 0)
        {
            return native;
        }

        return await RestoreLegacyBackupAsync(gameId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses no cancellation token and rescans the game. A missing, unreadable or whitespace-only
    /// config file counts as not optimized.
    /// </summary>
    public async Task<bool> IsGameOptimizedAsync(string gameId)
    {
        DetectedGame? game = await FindGameAsync(gameId, CancellationToken.None).ConfigureAwait(false);
        if (game is null || !game.IsInstalled || string.IsNullOrEmpty(game.ConfigFilePath))
        {
            return false;
        }

        bool optimized = _fileSystemAccessor.FileExists(game.ConfigFilePath);
        if (optimized)
        {
            optimized = await CheckIfOptimizedInternalAsync(game.GameProfile.Id, game.ConfigFilePath, CancellationToken.None).ConfigureAwait(false);
        }

        return optimized;
    }

    /// <summary>
    /// The lookup ignores case, so an id that differs only in letter case finds the same profile.
    /// Each call resolves the paths and rereads the config again instead of reusing an earlier
    /// scan.
    /// </summary>
    private async Task<DetectedGame?> FindGameAsync(
        string gameId,
        CancellationToken ct)
    {
        GameProfile? profile = _supportedProfiles.FirstOrDefault(
            p => string.Equals(p.Id, gameId, StringComparison.OrdinalIgnoreCase));
        return profile is null
            ? null
            : await ScanProfileAsync(profile, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// IsOptimized is computed only for installed games with a non-empty config path that exists.
    /// In every other case it stays false without any read.
    /// </summary>
    private async Task<DetectedGame> ScanProfileAsync(
        GameProfile profile,
        CancellationToken ct)
    {
        (string installDir, string configFile, bool isInstalled) = ResolveGamePaths(profile);
        bool isOptimized = isInstalled && !string.IsNullOrEmpty(configFile) && _fileSystemAccessor.FileExists(configFile);
        if (isOptimized)
        {
            isOptimized = await CheckIfOptimizedInternalAsync(profile.Id, configFile, ct)
                .ConfigureAwait(false);
        }

        return new DetectedGame
        {
            GameProfile = profile,
            InstallDirectory = installDir,
            ConfigFilePath = configFile,
            IsInstalled = isInstalled,
            IsOptimized = isOptimized
        };
    }

    /// <summary>
    /// Comprueba, antes de tocar un solo archivo, si el fichero de configuración del juego
    /// existe de verdad. Si no existe, la aplicación fallaría a mitad de camino; mejor
    /// advertir al usuario de que debe ejecutar el juego una vez, que es como el propio
    /// juego se crea su configuración. CS2 no entra aquí: su vídeo depende del SteamID real.
    /// </summary>
    /// <returns>null si todo está en orden; si no, el mensaje para el usuario.</returns>
    private string? CheckConfigPrecondition(DetectedGame game)
    {
        string id = game.GameProfile.Id;
        string name = game.GameProfile.DisplayName;

        if (id == "CS2")
        {
            return null;
        }

        // For the NeverCreate ids, an empty path means no candidate file was found, because their
        // resolvers return empty in that case. For other ids it means no path could be worked out
        // at all.
        if (string.IsNullOrEmpty(game.ConfigFilePath))
        {
            return NeverCreate(id)
                ? $"No se encontró el archivo de configuración de {name}. Ejecuta el juego una vez para que lo genere."
                : $"No se pudo resolver la ruta de configuración para {name}.";
        }

        // For ids outside NeverCreate, a missing file is accepted. ReadOrTemplateAsync later
        // starts from a template or an empty string, and the write creates the file. For example,
        // such a game with a resolved but absent path passes here and gets a new file.
        return NeverCreate(id) && !_fileSystemAccessor.FileExists(game.ConfigFilePath)
            ? $"El archivo de configuración de {name} no existe. Ejecuta el juego una vez para que lo genere."
            : null;
    }

    /// <summary>
    /// Ids whose config file must already exist before any write. CheckConfigPrecondition refuses
    /// them when the file is absent.
    /// </summary>
    private static bool NeverCreate(string gameId)
    {
        return gameId is "Warzone" or "Valorant" or "RainbowSixSiege";
    }

    /// <summary>
    /// Last restore source: files matching original_*.bak in the game's backup folder. With several
    /// matches, the first name in case-insensitive order wins, for example original_a.bak over
    /// original_b.bak. A missing folder, no match, an unknown game or an empty config path each
    /// give an empty report.
    /// </summary>
    private async Task<GameRollbackReport> RestoreLegacyBackupAsync(string gameId, CancellationToken ct)
    {
        string gameBackupDir = _backupStore.GameDirectory(gameId);
        if (!_fileSystemAccessor.DirectoryExists(gameBackupDir))
        {
            return new GameRollbackReport(Array.Empty<GameFileRestoreResult>());
        }

        string? legacy = (_fileSystemAccessor.GetFiles(gameBackupDir, "original_*.bak", false) ?? Array.Empty<string>())
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        DetectedGame? game = await FindGameAsync(gameId, ct).ConfigureAwait(false);
        if (legacy is null || game is null || string.IsNullOrEmpty(game.ConfigFilePath))
        {
            return new GameRollbackReport(Array.Empty<GameFileRestoreResult>());
        }

        try
        {
            // Runs before any folder is created or the target is touched. Only IOException and
            // UnauthorizedAccessException are turned into a Failed entry below; other exceptions
            // propagate.
            FileLinkGuard.ThrowIfLinked(game.ConfigFilePath);
            string? parent = Path.GetDirectoryName(game.ConfigFilePath);
            if (!string.IsNullOrEmpty(parent) && !_fileSystemAccessor.DirectoryExists(parent))
            {
                _fileSystemAccessor.CreateDirectory(parent);
            }

            // The read-only flag is cleared and not set again, so the restored file ends up
            // writable even if the target was read-only before.
            FileAttributeHelper.ClearReadOnly(game.ConfigFilePath);
            _fileSystemAccessor.CopyFile(legacy, game.ConfigFilePath, overwrite: true);
            return new GameRollbackReport(new[]
            {
                new GameFileRestoreResult(game.ConfigFilePath, GameRestoreAction.Restored, true, null)
            });
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return new GameRollbackReport(new[]
            {
                new GameFileRestoreResult(game.ConfigFilePath, GameRestoreAction.Failed, false, ex.Message)
            });
        }
    }

    /// <summary>
    /// A read failure of the two caught types reports "not optimized" instead of failing the scan.
    /// Whitespace-only content is treated the same way.
    /// </summary>
    private async Task<bool> CheckIfOptimizedInternalAsync(
        string gameId,
        string configPath,
        CancellationToken ct)
    {
        try
        {
            string content = await _fileSystemAccessor.ReadAllTextAsync(configPath, ct).ConfigureAwait(false);
            return !string.IsNullOrWhiteSpace(content) && IsOptimizedContent(gameId, content);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reconoce las huellas que dejan los ajustes de la herramienta en el archivo de cada
    /// juego.
    /// </summary>
    private static bool IsOptimizedContent(string gameId, string text)
    {
        // Ignores case. The arms below that call text.Contains directly compare case-sensitively
        // with ordinal rules instead.
        bool Has(string t, string s) => t.Contains(s, StringComparison.OrdinalIgnoreCase);

        // Both markers must be present. Three ids use this as their whole test, and one more id
        // accepts it as an alternative marker.
        bool unrealLean = Has(text, "bUseVSync=False") && Has(text, "sg.ShadowQuality=0");

        // Listed ids are matched first. The engine arm sees only ids not listed, and any other id
        // gives false. Marker strings with a literal pair of tabs match only when key and value
        // are separated by exactly those two tabs. One arm returns true unconditionally, so for
        // that id any readable, non-blank file counts as optimized. The engine arm builds its
        // tweak list with an empty install folder and the conservative pool size, and any one
        // key=value line found is enough.
        return gameId switch
        {
            "CS2" => text.Contains("\"setting.mat_vsync\"\t\t\"0\"") ||
                     (text.Contains("\"setting.r_low_latency\"") && text.Contains("\"2\"")),

            "Warzone" => text.Contains("VSync:0.0 = \"false\"") &&
                         (text.Contains("Reflex:0.0 = \"2\"") || text.Contains("RendererWorkerCount")),

            "MarvelRivals" or "TheFinals" or "PUBG" => unrealLean,

            "ApexLegends" => text.Contains("\"setting.shadow_enable\"\t\t\"0\"") ||
                             text.Contains("\"setting.mat_vsync_mode\"\t\t\"0\""),

            "RocketLeague" => Has(text, "OneFrameThreadLag=False") && Has(text, "DynamicShadows=False"),

            "Fortnite" => Has(text, "bShowGrass=False") || unrealLean,

            "Valorant" => Has(text, "bUseVSync=False") &&
                          (Has(text, "bEnableNvidiaReflex=True") || Has(text, "sg.ShadowQuality=0")),

            "EASportsFC" => System.Text.RegularExpressions.Regex.IsMatch(
                text,
                @"WAITFORVSYNC\s*=\s*0"),

            "Rust" => RustFpsUnlimited.IsMatch(text),

            "LeagueOfLegends" => text.Contains("WaitVerticalSync=0") || text.Contains("ShadowsEnabled=0"),

            "AimLab" => true,

            "RainbowSixSiege" => text.Contains("VSync=0"),

            "Overwatch2" => System.Text.RegularExpressions.Regex.IsMatch(
                                text,
                                "ReflexMode\\s*=\\s*\"2\"") ||
                            System.Text.RegularExpressions.Regex.IsMatch(
                                text,
                                "VSync\\s*=\\s*\"0\""),

            "Dota2" => text.Contains("\"setting.mat_vsync\"\t\t\"0\"") || text.Contains("fps_max 0"),

            // Engine-optimized games carry their engine tweaks as key=value lines.
            _ when DemandingGameProfiles.FindById(gameId) is { HandledByEsportsPipeline: false } engine =>
                GameConfigTweakCatalog.Build(engine.EngineType, string.Empty, GameConfigTweakCatalog.ConservativePoolSizeMb)
                    .Any(t => Has(text, $"{t.Key}={t.Value}")),

            _ => false
        };
    }

    /// <summary>
    /// Multiline makes ^ and $ match per line, and \s* absorbs a trailing \r. So 'fps.limit "0"'
    /// and '  fps.limit 0' match. 'fps.limit 0 // x' and 'fps.limit 60' do not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RustFpsUnlimited =
        new(@"^\s*fps\.limit\s+""?0""?\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Installed can be true with a null Dir when Steam reports the app as installed but returns no
    /// path.
    /// </summary>
    private readonly record struct InstallResult(bool Installed, string? Dir);

    private static readonly InstallResult NotInstalled = new(false, null);

    /// <summary>
    /// ConfigFile is never null; an empty string means there is no path. Callers test
    /// IsNullOrEmpty, not null.
    /// </summary>
    private readonly record struct GamePaths(string? InstallDir, string ConfigFile, bool IsInstalled);

    /// <summary>
    /// Returns the first hit in a fixed order: Steam app id (skipped when null), Epic names
    /// (skipped when empty), launcher spec (skipped when null), then manual folders that must
    /// contain one of the executables. For example, a game found both by Steam and in a manual
    /// folder reports the Steam path. Passing empty arrays for names, folders and executables
    /// limits detection to Steam.
    /// </summary>
    private InstallResult DetectInstall(
        uint? steamAppId,
        string[] epicNames,
        IEnumerable<string> manualRelativeDirs,
        string[] exeNames,
        GameInstallSpec? launcherSpec = null)
    {
        if (steamAppId is { } appId && _steamLibraryLocator.IsSteamAppInstalled(appId))
        {
            return new InstallResult(true, _steamLibraryLocator.FindSteamAppInstallPath(appId));
        }

        if (epicNames.Length > 0)
        {
            string? epicDir = _steamLibraryLocator.FindEpicInstallPath(epicNames);
            // An empty path from the Epic lookup counts as not found, the same as null.
            if (epicDir is not null && epicDir.Length > 0)
            {
                return new InstallResult(true, epicDir);
            }
        }

        if (launcherSpec is not null)
        {
            // Only the first launcher hit is used; which hit comes first is decided by the
            // locator.
            InstalledGameHit? launched = LauncherInstalls(launcherSpec).FirstOrDefault();
            if (launched is not null)
            {
                return new InstallResult(true, launched.Directory);
            }
        }

        string? manualDir = FindManualInstall(manualRelativeDirs, exeNames);
        return manualDir is null ? NotInstalled : new InstallResult(true, manualDir);
    }

    private IReadOnlyList<InstalledGameHit> LauncherInstalls(GameInstallSpec spec) =>
        _steamLibraryLocator.FindLauncherInstalls(spec) ?? Array.Empty<InstalledGameHit>();

    /// <summary>
    /// Busca el juego instalado a mano en cada unidad o, si la ruta es absoluta, tal
    /// cual.
    /// </summary>
    private string? FindManualInstall(IEnumerable<string> relativeDirs, string[] exeNames)
    {
        IReadOnlyList<string> roots = _steamLibraryLocator.GetDriveRoots() ?? Array.Empty<string>();
        // The relative folders form the outer loop, so folder order beats drive order: the first
        // folder is tried on every drive before the second folder is tried anywhere. A rooted
        // entry ignores the drive root and is checked once per root. With no drive roots, nothing
        // is checked.
        foreach (string rel in relativeDirs)
        {
            foreach (string root in roots)
            {
                string dir = Path.IsPathRooted(rel) ? rel : Path.Combine(root, rel);
                // A folder counts only if it exists and holds at least one of the executables. An
                // empty exeNames list never matches.
                if (Dir(dir) && HasAnyExecutable(dir, exeNames))
                {
                    return dir;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A null file list from the accessor counts as no match for that name. Exceptions other than
    /// the two caught IO types propagate and abort the whole detection.
    /// </summary>
    private bool HasAnyExecutable(string dir, string[] exeNames)
    {
        foreach (string exe in exeNames)
        {
            try
            {
                if ((_fileSystemAccessor.GetFiles(dir, exe, true) ?? Array.Empty<string>()).Count > 0)
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                // Sin acceso a esta carpeta: probar el siguiente ejecutable.
            }
        }

        return false;
    }

    /// <summary>
    /// Blank names are dropped and case-insensitive duplicates collapse before expansion; Distinct
    /// keeps the first spelling. Each remaining name yields seven relative candidates. For example,
    /// the names "Foo", "foo" and "" give seven paths, from "Foo" itself to Program Files\Epic
    /// Games\Foo.
    /// </summary>
    private static IEnumerable<string> CommonGameFolders(params string[] names) =>
        names.Where(n => !string.IsNullOrWhiteSpace(n))
             .Distinct(StringComparer.OrdinalIgnoreCase)
             .SelectMany(n => new[]
             {
                 n,
                 Path.Combine("Games", n),
                 Path.Combine("GOG Games", n),
                 Path.Combine("XboxGames", n, "Content"),
                 Path.Combine("Program Files", n),
                 Path.Combine("Program Files (x86)", n),
                 Path.Combine("Program Files", "Epic Games", n)
             });

    /// <summary>
    /// Profiles in the demanding catalog that are not handled by the esports pipeline are resolved
    /// generically. All others go through the per-id switch, including demanding profiles that the
    /// pipeline handles. An id in neither place gives empty paths and not installed.
    /// </summary>
    private (string? installDir, string configFile, bool isInstalled) ResolveGamePaths(GameProfile profile)
    {
        DemandingGameProfile? demanding = DemandingGameProfiles.FindById(profile.Id);
        if (demanding is not null && !demanding.HandledByEsportsPipeline)
        {
            return Unpack(ResolveEngineGame(demanding));
        }

        GamePaths paths = profile.Id switch
        {
            "CS2" => ResolveCs2(),
            "Warzone" => ResolveWarzone(),
            "MarvelRivals" => ResolveUnrealLocal(2767030, "Marvel", "WindowsClient", "Windows"),
            "TheFinals" => ResolveUnrealLocal(2073850, "Discovery", "WindowsClient"),
            "PUBG" => ResolveUnrealLocal(578080, "TslGame", "WindowsNoEditor"),
            "ApexLegends" => ResolveApex(),
            "RocketLeague" => ResolveRocketLeague(),
            "Fortnite" => ResolveFortnite(),
            "Valorant" => ResolveValorant(),
            "EASportsFC" => ResolveEaFc(),
            "Rust" => ResolveRust(demanding),
            "AimLab" => ResolveAimLab(),
            "LeagueOfLegends" => ResolveLol(),
            "RainbowSixSiege" => ResolveRainbowSix(),
            "Overwatch2" => ResolveOverwatch(),
            "Dota2" => ResolveDota2(),
            _ => new GamePaths(null, string.Empty, false)
        };

        return Unpack(paths);
    }

    private static (string? installDir, string configFile, bool isInstalled) Unpack(GamePaths paths)
    {
        return (paths.InstallDir, paths.ConfigFile, paths.IsInstalled);
    }

    private bool Dir(string? path)
    {
        return path is not null && _fileSystemAccessor.DirectoryExists(path);
    }

    private bool Fil(string? path)
    {
        return path is not null && _fileSystemAccessor.FileExists(path);
    }

    private IReadOnlyList<string> Subdirs(string path)
    {
        return _fileSystemAccessor.GetDirectories(path, "*", false) ?? Array.Empty<string>();
    }

    private string? FirstExistingDirectory(IEnumerable<string> candidates)
    {
        return candidates.FirstOrDefault(Dir);
    }

    /// <summary>
    /// A SteamAppId that is missing or not a valid uint disables the Steam step instead of failing.
    /// The Epic lookup gets the Epic app name and the display name, with blanks removed. Manual
    /// candidates come from the display name, the same name with colons removed and the GameId,
    /// followed by any ExtraManualFolders entry. For example, "A: B" also yields "A B" folders.
    /// </summary>
    private GamePaths ResolveEngineGame(DemandingGameProfile demanding)
    {
        uint? appId = uint.TryParse(demanding.SteamAppId, out uint parsed) ? parsed : null;
        string[] epicNames = new[] { demanding.EpicAppName, demanding.DisplayName }
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!)
            .ToArray();

        var folders = CommonGameFolders(demanding.DisplayName, demanding.DisplayName.Replace(":", string.Empty), demanding.GameId)
            .Concat(ExtraManualFolders.GetValueOrDefault(demanding.GameId) ?? Array.Empty<string>())
            .ToArray();

        InstallResult install = DetectInstall(
            appId,
            epicNames,
            folders,
            demanding.KnownExecutableNames.ToArray(),
            GameInstallSpecs.For(demanding.GameId));

        ResolvedGameConfig? resolved = _configResolver.Resolve(demanding, install.Dir);
        // The config path is empty when the config resolver returns nothing, which
        // CheckConfigPrecondition then rejects.
        return new GamePaths(install.Dir, resolved?.FullPath ?? string.Empty, install.Installed);
    }

    /// <summary>
    /// Detection here is Steam-only. The config comes from the locator's user-data lookup,
    /// independent of the install, and stays empty when none is found; OptimizeCs2Async turns that
    /// into a warning. When Steam reports the app but gives no path, a name-based lookup fills in
    /// the folder.
    /// </summary>
    private GamePaths ResolveCs2()
    {
        InstallResult install = DetectInstall(730, System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>());
        string config = _steamLibraryLocator.FindCs2UserDataConfig() ?? string.Empty;
        string? dir = install.Dir ?? (install.Installed
            ? _steamLibraryLocator.FindGameInstallPath("Counter-Strike Global Offensive")
            : null);
        return new GamePaths(dir, config, install.Installed);
    }

    /// <summary>
    /// The config is the file that PickNewestExisting chooses among the options.*.cst files in the
    /// players folder under Documents. With no such folder or file, the path is empty, and
    /// CheckConfigPrecondition reports it because this id is in NeverCreate.
    /// </summary>
    private GamePaths ResolveWarzone()
    {
        InstallResult install = DetectInstall(
            1938090,
            System.Array.Empty<string>(),
            new[]
            {
                @"Program Files (x86)\Call of Duty",
                @"Battlenet\Call of Duty",
                @"Program Files\Call of Duty"
            },
            GameInstallSpecs.WarzoneExecutables.ToArray(),
            GameInstallSpecs.For("Warzone"));

        string players = Path.Combine(_pathResolver.GetDocumentsPath(), "Call of Duty", "players");
        string? config = Dir(players) ? _configResolver.PickNewestExisting(Files(players, "options.*.cst")) : null;
        return new GamePaths(install.Dir, config ?? string.Empty, install.Installed);
    }

    private IReadOnlyList<string> Files(string dir, string pattern) =>
        _fileSystemAccessor.GetFiles(dir, pattern, false) ?? Array.Empty<string>();

    /// <summary>
    /// Builds one candidate per platform folder, in the order given:
    /// &lt;LocalAppData&gt;\&lt;project&gt;\Saved\Config\&lt;platform&gt;\GameUserSettings.ini.
    /// When none exists, the first candidate is used anyway, so the path is never empty and a later
    /// apply creates the file from a template. platformFolders needs at least one entry, or
    /// candidates[0] throws.
    /// </summary>
    private GamePaths ResolveUnrealLocal(uint appId, string project, params string[] platformFolders)
    {
        InstallResult install = DetectInstall(
            appId,
            System.Array.Empty<string>(),
            System.Array.Empty<string>(),
            System.Array.Empty<string>());
        string local = _pathResolver.GetLocalAppDataPath();

        var candidates = platformFolders
            .Select(f => Path.Combine(local, project, "Saved", "Config", f, "GameUserSettings.ini"))
            .ToList();

        string config = _configResolver.PickNewestExisting(candidates) ?? candidates[0];
        return new GamePaths(install.Dir, config, install.Installed);
    }

    /// <summary>
    /// The config path is fixed under the user profile and does not depend on whether the game or
    /// the file exists.
    /// </summary>
    private GamePaths ResolveApex()
    {
        InstallResult install = DetectInstall(
            1172470,
            new[] { "Apex Legends" },
            new[] { @"Program Files\EA Games\Apex", @"Program Files (x86)\Origin Games\Apex", @"EA Games\Apex" },
            new[] { "r5apex.exe" },
            GameInstallSpecs.For("ApexLegends"));

        string config = Path.Combine(_pathResolver.GetUserProfilePath(), "Saved Games", "Respawn", "Apex", "local", "videoconfig.txt");
        return new GamePaths(install.Dir, config, install.Installed);
    }

    /// <summary>
    /// The config path is fixed under Documents. The file is created from a template when it is
    /// missing, because this id is not in NeverCreate.
    /// </summary>
    private GamePaths ResolveRocketLeague()
    {
        InstallResult install = DetectInstall(
            252950,
            new[] { "Sugar", "Rocket League" },
            CommonGameFolders("Rocket League", "rocketleague"),
            new[] { "RocketLeague.exe" },
            GameInstallSpecs.For("RocketLeague"));

        string config = Path.Combine(_pathResolver.GetDocumentsPath(), "My Games", "Rocket League", "TAGame", "Config", "TASystemSettings.ini");
        return new GamePaths(install.Dir, config, install.Installed);
    }

    /// <summary>
    /// Uses only Epic names, the launcher spec and manual folders, with no Steam id. When no
    /// install is found, the local-app-data game folder is still reported as InstallDir, but
    /// IsInstalled stays false, so applying is still refused.
    /// </summary>
    private GamePaths ResolveFortnite()
    {
        InstallResult install = DetectInstall(
            null,
            new[] { "Fortnite" },
            new[] { @"Epic Games\Fortnite", @"Program Files\Epic Games\Fortnite" },
            new[] { "FortniteClient-Win64-Shipping.exe" },
            GameInstallSpecs.For("Fortnite"));

        string saved = Path.Combine(_pathResolver.GetLocalAppDataPath(), "FortniteGame");
        string config = Path.Combine(saved, "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
        return new GamePaths(install.Dir ?? saved, config, install.Installed);
    }

    /// <summary>
    /// Candidates are Windows\GameUserSettings.ini directly under Saved\Config, plus the same file
    /// inside each subfolder of Saved\Config. PickNewestExisting chooses among them. With no
    /// existing file the path is empty, which NeverCreate turns into a refusal.
    /// </summary>
    private GamePaths ResolveValorant()
    {
        InstallResult install = DetectInstall(
            null,
            System.Array.Empty<string>(),
            new[] { @"Riot Games\VALORANT", @"Program Files\Riot Games\VALORANT", @"Games\Riot Games\VALORANT" },
            new[] { "VALORANT-Win64-Shipping.exe" },
            GameInstallSpecs.For("Valorant"));

        string saved = Path.Combine(_pathResolver.GetLocalAppDataPath(), "VALORANT");
        string config = Path.Combine(saved, "Saved", "Config");
        var candidates = new List<string> { Path.Combine(config, "Windows", "GameUserSettings.ini") };
        if (Dir(config))
        {
            candidates.AddRange(Subdirs(config).Select(d => Path.Combine(d, "Windows", "GameUserSettings.ini")));
        }

        string? picked = _configResolver.PickNewestExisting(candidates);
        return new GamePaths(install.Dir ?? saved, picked ?? string.Empty, install.Installed);
    }

    /// <summary>
    /// Same approach as above: GameSettings.ini at the root plus one in each subfolder. Without a
    /// match, the path is empty and the id's NeverCreate rule refuses the apply.
    /// </summary>
    private GamePaths ResolveRainbowSix()
    {
        InstallResult install = DetectInstall(
            359550,
            System.Array.Empty<string>(),
            new[]
            {
                @"Program Files (x86)\Ubisoft\Ubisoft Game Launcher\games\Tom Clancy's Rainbow Six Siege",
                @"Ubisoft\Ubisoft Game Launcher\games\Tom Clancy's Rainbow Six Siege"
            },
            new[] { "RainbowSix.exe" },
            GameInstallSpecs.For("RainbowSixSiege"));

        string root = Path.Combine(_pathResolver.GetDocumentsPath(), "My Games", "Rainbow Six - Siege");
        var candidates = new List<string> { Path.Combine(root, "GameSettings.ini") };
        if (Dir(root))
        {
            candidates.AddRange(Subdirs(root).Select(d => Path.Combine(d, "GameSettings.ini")));
        }

        string? picked = _configResolver.PickNewestExisting(candidates);
        return new GamePaths(install.Dir, picked ?? string.Empty, install.Installed);
    }

    /// <summary>
    /// With a detected install, only that version's folders are searched; otherwise every version
    /// in FcVersions is searched. If no fcsetup.ini exists and an install is known, the path points
    /// at the first existing candidate folder, or at the version's default folder, so a new file
    /// can be written. With no install and no file, the path is empty and IsInstalled is false.
    /// </summary>
    private GamePaths ResolveEaFc()
    {
        EaFcInstall? install = DetectEaFcInstall();
        List<string> candidates = install is { } found
            ? EaFcConfigDirs(found.Version)
            : FcVersions.SelectMany(v => EaFcConfigDirs(int.Parse(v))).ToList();

        string? config = _configResolver.PickNewestExisting(candidates.Select(d => Path.Combine(d, "fcsetup.ini")));
        if (config is null && install is { } known)
        {
            string dir = candidates.FirstOrDefault(Dir) ?? DefaultEaFcConfigDir(known.Version);
            config = Path.Combine(dir, "fcsetup.ini");
        }

        return new GamePaths(install?.Dir, config ?? string.Empty, install is not null);
    }

    /// <summary>
    /// Collects launcher hits (only executables named FC plus two digits) and manual folders for
    /// each version in FcVersions, then returns the highest version. For example, a launcher
    /// FC25.exe and a manual version-26 folder give 26. For equal versions the stable sort keeps
    /// the launcher hit, because it was added first.
    /// </summary>
    private EaFcInstall? DetectEaFcInstall()
    {
        var found = new List<EaFcInstall>();

        foreach (InstalledGameHit hit in LauncherInstalls(GameInstallSpecs.EaFc))
        {
            if (EaFcVersionOf(hit.ExecutableName) is { } v)
            {
                found.Add(new EaFcInstall(v, hit.Directory));
            }
        }

        foreach (string version in FcVersions)
        {
            string? manual = FindManualInstall(EaFcFolders(version), new[] { "FC" + version + ".exe" });
            if (manual is not null)
            {
                found.Add(new EaFcInstall(int.Parse(version), manual));
            }
        }

        return found.Count == 0
            ? null
            : found.OrderByDescending(f => f.Version).First();
    }

    /// <summary>
    /// Case-insensitive whole-name match: "fc26.EXE" gives 26, while "FC2026.exe" or
    /// "FC26Trial.exe" give null.
    /// </summary>
    private static int? EaFcVersionOf(string exeName)
    {
        var match = System.Text.RegularExpressions.Regex.Match(exeName, @"^FC(\d{2})\.exe$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    /// <summary>
    /// Each distinct Documents candidate adds two version-numbered folders, and a single
    /// LocalAppData folder is appended last. With one Documents path and version 26, that makes
    /// three folders, with the LocalAppData one last.
    /// </summary>
    private List<string> EaFcConfigDirs(int version)
    {
        var dirs = _pathResolver.GetDocumentsPathCandidates()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(d => new[] { Path.Combine(d, "EA SPORTS FC " + version), Path.Combine(d, "FC " + version) })
            .ToList();
        dirs.Add(Path.Combine(_pathResolver.GetLocalAppDataPath(), "EA SPORTS FC " + version));
        return dirs;
    }

    /// <summary>
    /// Carpeta por defecto de la configuración de FC: las versiones anteriores al 27
    /// usan Documentos; el 27 y posteriores cuelgan de AppData\Local.
    /// </summary>
    private string DefaultEaFcConfigDir(int version) =>
        version < 27
            ? Path.Combine(_pathResolver.GetDocumentsPath(), "EA SPORTS FC " + version)
            : Path.Combine(_pathResolver.GetLocalAppDataPath(), "EA SPORTS FC " + version);

    /// <summary>
    /// Relative install folders for one version. FindManualInstall tries each of them on every
    /// drive root.
    /// </summary>
    private static IEnumerable<string> EaFcFolders(string v) => new[]
    {
        @"Program Files\EA Games\EA SPORTS FC " + v,
        @"Program Files\EA Games\FC " + v,
        @"Program Files (x86)\Origin Games\EA SPORTS FC " + v,
        @"EA Games\EA SPORTS FC " + v
    };

    /// <summary>
    /// Detection is Steam-only. The config is the catalog's RelativeConfigPath, or cfg\client.cfg,
    /// under the install folder, so it is empty when Steam gives no path. OptimizeRustAsync also
    /// writes autoexec.cfg next to this file.
    /// </summary>
    private GamePaths ResolveRust(DemandingGameProfile? catalog)
    {
        InstallResult install = DetectInstall(
            252490,
            System.Array.Empty<string>(),
            System.Array.Empty<string>(),
            System.Array.Empty<string>());

        string relativeConfig = catalog?.RelativeConfigPath ?? @"cfg\client.cfg";
        string config = install.Dir is null ? string.Empty : Path.Combine(install.Dir, relativeConfig);
        return new GamePaths(install.Dir, config, install.Installed);
    }

    private GamePaths ResolveAimLab()
    {
        // La configuración de Aim Lab vive en LocalLow\Statespace\aimlab_tb.
        InstallResult install = DetectInstall(
            714010,
            System.Array.Empty<string>(),
            System.Array.Empty<string>(),
            System.Array.Empty<string>());

        // The config path is fixed under the user profile, so it exists as a path even when no
        // install folder is known.
        string aimlab = Path.Combine(_pathResolver.GetUserProfilePath(), "AppData", "LocalLow", "Statespace", "aimlab_tb");
        return new GamePaths(install.Dir, Path.Combine(aimlab, "config.json"), install.Installed);
    }

    /// <summary>
    /// The config lives inside the install folder, so an install detected without a folder gives an
    /// empty path. CheckConfigPrecondition rejects that as an unresolved path.
    /// </summary>
    private GamePaths ResolveLol()
    {
        InstallResult install = DetectInstall(
            null,
            System.Array.Empty<string>(),
            new[] { @"Riot Games\League of Legends", @"Program Files\Riot Games\League of Legends", @"Games\Riot Games\League of Legends" },
            new[] { "LeagueClient.exe", "League of Legends.exe" },
            GameInstallSpecs.For("LeagueOfLegends"));

        string config = install.Dir is null ? string.Empty : Path.Combine(install.Dir, "Config", "game.cfg");
        return new GamePaths(install.Dir, config, install.Installed);
    }

    /// <summary>
    /// The config path is fixed under Documents and does not depend on the detected folder.
    /// </summary>
    private GamePaths ResolveOverwatch()
    {
        InstallResult install = DetectInstall(
            2357570,
            System.Array.Empty<string>(),
            new[]
            {
                @"Program Files (x86)\Overwatch",
                @"Battlenet\Overwatch",
                "Overwatch",
                @"Games\Overwatch"
            },
            new[] { "Overwatch.exe" },
            GameInstallSpecs.For("Overwatch2"));

        string config = Path.Combine(_pathResolver.GetDocumentsPath(), "Overwatch", "Settings", "Settings_v0.ini");
        return new GamePaths(install.Dir, config, install.Installed);
    }

    /// <summary>
    /// The path is built from the install folder. OptimizeDota2Async writes autoexec.cfg into the
    /// same cfg folder.
    /// </summary>
    private GamePaths ResolveDota2()
    {
        InstallResult install = DetectInstall(
            570,
            System.Array.Empty<string>(),
            System.Array.Empty<string>(),
            System.Array.Empty<string>());

        string config = install.Dir is null
            ? string.Empty
            : Path.Combine(install.Dir, "game", "dota", "cfg", "video.txt");
        return new GamePaths(install.Dir, config, install.Installed);
    }

    /// <summary>
    /// Returns null rather than an empty preview in four cases: no engine optimizer, an id that is
    /// not engine-optimized, a game that is not installed, or an analysis that finds nothing. Each
    /// analyzed tweak becomes one choice; nothing is written here.
    /// </summary>
    public async Task<GameProfilePreview?> PreviewOptimizationAsync(string gameId, CancellationToken ct = default)
    {
        if (_gameConfigOptimizer is null || !GameProfileCatalog.IsEngineOptimized(gameId))
        {
            return null;
        }

        DetectedGame? game = await FindGameAsync(gameId, ct).ConfigureAwait(false);
        if (game is null || !game.IsInstalled)
        {
            return null;
        }

        IReadOnlyList<GameConfigTweakDefinition> tweaks = await _gameConfigOptimizer
            .AnalyzeOptimizationsAsync(gameId, game.InstallDirectory ?? string.Empty, ct)
            .ConfigureAwait(false);

        if (tweaks.Count == 0)
        {
            return null;
        }

        return new GameProfilePreview(
            $"Perfil de {game.GameProfile.DisplayName}",
            "Estos son los ajustes que el perfil cambiaría en el archivo de configuración " +
            "del juego. No se aplica nada hasta que confirmes, y solo se aplican los que " +
            "dejes marcados.",
            tweaks.Select(ToChoice).ToList(),
            RevertWarning);
    }

    /// <summary>
    /// An empty or null previous value shows NotDefined, and the proposed change is rendered as
    /// "[Section] Key = Value"; for example Section S, Key K, Value 1 gives "[S] K = 1". The flag
    /// after the title and texts is true exactly when GameConfigTweakAdvice gives no doubt reason.
    /// </summary>
    private static GameProfileChoice ToChoice(GameConfigTweakDefinition tweak)
    {
        GameTweakAdvice advice = GameConfigTweakAdvice.For(tweak);

        return new GameProfileChoice(
            tweak.TweakId,
            advice.Title,
            tweak.Description,
            string.IsNullOrEmpty(tweak.PreviousValue) ? NotDefined : tweak.PreviousValue!,
            $"[{tweak.Section}] {tweak.Key} = {tweak.Value}",
            advice.DoubtReason is null,
            advice.DoubtReason,
            advice.WhatCanBreak,
            false,
            RevertNote);
    }

    /// <summary>
    /// Optimiza solo los ajustes marcados por el usuario, no todos los documentados.
    /// La selección llega como ids estables (<see cref="GameConfigTweakDefinition.TweakId" />);
    /// un juego que no use el optimizador de motor no tiene ajustes individuales y se rehúsa limpio.
    /// </summary>
    public async Task<GameOptimizationReport> OptimizeGameWithReportAsync(
        string gameId,
        IReadOnlyCollection<string> selectedIds,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(selectedIds);

        if (_gameConfigOptimizer is null || !GameProfileCatalog.IsEngineOptimized(gameId))
        {
            return NothingApplied("Este juego no permite elegir ajustes uno a uno.");
        }

        // An empty selection returns before any scan or file access.
        if (selectedIds.Count == 0)
        {
            return NothingApplied("No marcaste ningún ajuste: no se cambió nada.");
        }

        // Set before delegating, so that FilterBySelection, reached through ApplyOptimizationAsync
        // and OptimizeEngineGameAsync, sees the ids in this flow. The finally clears it, so a
        // later call in the same flow without a selection applies every analyzed tweak.
        _selectedTweakIds.Value = selectedIds;
        try
        {
            return await OptimizeGameWithReportAsync(gameId, ct).ConfigureAwait(false);
        }
        finally
        {
            _selectedTweakIds.Value = null;
        }
    }

    private static GameOptimizationReport NothingApplied(string message) =>
        new(new GameOptimizationResult(false, message, null, 0),
            new List<GameFileOutcome>());

    /// <summary>
    /// A null selection means no filtering. Matching ignores case, and tweaks keep their analysis
    /// order. Ids that match no tweak are ignored, so a selection of only unknown ids yields an
    /// empty list, and OptimizeEngineGameAsync reports that nothing was applied.
    /// </summary>
    private IReadOnlyList<GameConfigTweakDefinition> FilterBySelection(
        IReadOnlyList<GameConfigTweakDefinition> tweaks)
    {
        IReadOnlyCollection<string>? ids = _selectedTweakIds.Value;
        return ids is null
            ? tweaks
            : tweaks.Where(t => ids.Contains(t.TweakId, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Installs a fresh log for this flow, so RecordFile and RecordFileFailure, called deep inside
    /// the editors, collect entries. The list is returned even when the result is a failure.
    /// Outside this method the log is null and those calls do nothing.
    /// </summary>
    public async Task<GameOptimizationReport> OptimizeGameWithReportAsync(string gameId, CancellationToken ct = default)
    {
        var files = new List<GameFileOutcome>();
        _fileLog.Value = files;
        try
        {
            GameOptimizationResult result = await ApplyOptimizationAsync(gameId, ct).ConfigureAwait(false);
            return new GameOptimizationReport(result, files);
        }
        finally
        {
            _fileLog.Value = null;
        }
    }

    private void RecordFile(string path, GameFileOutcomeStatus status, string? reason)
    {
        _fileLog.Value?.Add(new GameFileOutcome(path, status, reason));
    }

    /// <summary>
    /// Anota en el informe un fallo de lectura o escritura de un fichero.
    /// Si ya había una entrada de fallo para ese fichero, no se duplica.
    /// </summary>
    private void RecordFileFailure(string path, Exception ex)
    {
        List<GameFileOutcome>? log = _fileLog.Value;
        if (log is null)
        {
            return;
        }

        // Deduplication matters because one failure can be recorded twice: WriteConfigAsync logs
        // it and rethrows, and a caller such as OptimizeCs2Async catches and logs the same path
        // again. Only earlier Failed entries for the path count, compared ignoring case; a
        // Modified entry does not block a Failed one.
        if (!log.Any(
                f => f.Status == GameFileOutcomeStatus.Failed &&
                     string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase)))
        {
            log.Add(new GameFileOutcome(path, GameFileOutcomeStatus.Failed, ex.Message));
        }
    }

    /// <summary>
    /// An optimizer other than GameConfigOptimizerService returns only a count, so no file entries
    /// reach the report. With the concrete service, every file result is logged and failed files
    /// become warnings. The outcome is unhandled only when some file failed and no tweak applied.
    /// For example, five tweaks applied with one failed file gives Done(5) plus one warning; zero
    /// failures and zero tweaks gives Done(0).
    /// </summary>
    private async Task<TweakOutcome> ApplyEngineTweaksAsync(
        DetectedGame game, string install, IReadOnlyList<GameConfigTweakDefinition> tweaks, CancellationToken ct)
    {
        string gameId = game.GameProfile.Id;

        if (_gameConfigOptimizer is not GameConfigOptimizerService concrete)
        {
            // The null-forgiving operator depends on OptimizeEngineGameAsync having checked the
            // optimizer before calling this method.
            int applied = await _gameConfigOptimizer!.ApplyOptimizationsAsync(gameId, install, tweaks, ct).ConfigureAwait(false);
            return TweakOutcome.Done(applied);
        }

        GameApplyReport report = await concrete
            .ApplyWithReportAsync(gameId, install, tweaks, ct)
            .ConfigureAwait(false);

        foreach (GameFileApplyResult file in report.Results)
        {
            RecordFile(file.FilePath, ToStatus(file), file.Message);
        }

        var failures = report.Results
            .Where(r => !r.Success)
            .Select(r => $"No se pudo modificar {r.FilePath}: {r.Message}")
            .ToList();

        return failures.Count > 0 && report.AppliedTweaks == 0
            ? TweakOutcome.Unhandled(string.Join(" ", failures))
            : TweakOutcome.Done(report.AppliedTweaks, failures);
    }

    /// <summary>
    /// Failure takes priority over counts, and a successful file with zero applied tweaks is
    /// Unchanged.
    /// </summary>
    private static GameFileOutcomeStatus ToStatus(GameFileApplyResult file) =>
        !file.Success
            ? GameFileOutcomeStatus.Failed
            : file.AppliedTweaks > 0
                ? GameFileOutcomeStatus.Modified
                : GameFileOutcomeStatus.Unchanged;

    /// <summary>
    /// Engine-optimized ids take priority over the per-id switch. The switch runs only the matching
    /// arm, so exactly one editor runs, and an int result means handled with that count. The id
    /// served by OptimizeCs2Async has no arm and falls to null; the separate check then runs it,
    /// because that editor returns a full TweakOutcome with warnings rather than a count.
    /// </summary>
    private async Task<TweakOutcome> DispatchOptimizationAsync(DetectedGame game, CancellationToken ct)
    {
        string id = game.GameProfile.Id;
        string config = game.ConfigFilePath;

        if (GameProfileCatalog.IsEngineOptimized(id))
        {
            return await OptimizeEngineGameAsync(game, ct).ConfigureAwait(false);
        }

        int? handled = id switch
        {
            "Warzone" => await OptimizeWarzoneAsync(id, config, ct).ConfigureAwait(false),
            "MarvelRivals" => await OptimizeUnrealIniAsync(id, config, ct, marvel: true).ConfigureAwait(false),
            "TheFinals" => await OptimizeUnrealIniAsync(id, config, ct).ConfigureAwait(false),
            "PUBG" => await OptimizeUnrealIniAsync(id, config, ct, pubg: true).ConfigureAwait(false),
            "ApexLegends" => await OptimizeApexAsync(id, config, ct).ConfigureAwait(false),
            "RocketLeague" => await OptimizeRocketLeagueAsync(id, config, ct).ConfigureAwait(false),
            "Fortnite" => await OptimizeFortniteAsync(id, config, ct).ConfigureAwait(false),
            "Valorant" => await OptimizeValorantAsync(id, config, ct).ConfigureAwait(false),
            "EASportsFC" => await OptimizeEaFcAsync(id, config, ct).ConfigureAwait(false),
            "Rust" => await OptimizeRustAsync(id, config, ct).ConfigureAwait(false),
            "LeagueOfLegends" => await OptimizeLolAsync(id, config, ct).ConfigureAwait(false),
            "AimLab" => await OptimizeAimLabAsync(id, config, ct).ConfigureAwait(false),
            "RainbowSixSiege" => await OptimizeRainbowSixAsync(id, config, ct).ConfigureAwait(false),
            "Overwatch2" => await OptimizeOverwatchAsync(id, config, ct).ConfigureAwait(false),
            "Dota2" => await OptimizeDota2Async(id, config, ct).ConfigureAwait(false),
            _ => null
        };

        if (id == "CS2")
        {
            return await OptimizeCs2Async(game, ct).ConfigureAwait(false);
        }

        return handled is { } count
            ? TweakOutcome.Done(count)
            : TweakOutcome.Unhandled($"Optimización no implementada para {id}.");
    }

    /// <summary>
    /// Analyzes against the install folder, or an empty string if unknown, narrows the tweaks to
    /// the current selection, and stops when nothing remains. The same message is used when there
    /// was no selection and the analysis itself found nothing.
    /// </summary>
    private async Task<TweakOutcome> OptimizeEngineGameAsync(DetectedGame game, CancellationToken ct)
    {
        if (_gameConfigOptimizer is null)
        {
            return TweakOutcome.Unhandled(
                $"Optimizador de motor no configurado para {game.GameProfile.DisplayName}.");
        }

        string gameId = game.GameProfile.Id;
        string install = game.InstallDirectory ?? string.Empty;

        IReadOnlyList<GameConfigTweakDefinition> tweaks =
            FilterBySelection(
                await _gameConfigOptimizer.AnalyzeOptimizationsAsync(gameId, install, ct)
                    .ConfigureAwait(false));

        if (tweaks.Count == 0)
        {
            return TweakOutcome.Unhandled(
                "Ninguno de los ajustes marcados aplica a este juego: no se cambió nada.");
        }

        return await ApplyEngineTweaksAsync(game, install, tweaks, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing file is replaced by the id's template, or an empty string when there is none, so
    /// the editors can build a new file; a null read also becomes empty. Read failures of the two
    /// IO types are logged for the report and rethrown, so the editor stops before it writes.
    /// </summary>
    private async Task<string> ReadOrTemplateAsync(string gameId, string path, CancellationToken ct)
    {
        try
        {
            return _fileSystemAccessor.FileExists(path)
                ? await _fileSystemAccessor.ReadAllTextAsync(path, ct).ConfigureAwait(false) ?? string.Empty
                : GameConfigTemplates.For(gameId) ?? string.Empty;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            RecordFileFailure(path, ex);
            throw;
        }
    }

    /// <summary>
    /// Logs Modified when content was written, and Unchanged with a note when the file already
    /// matched. IO failures are logged and rethrown, to ApplyOptimizationAsync or to a local catch
    /// in the caller.
    /// </summary>
    private async Task WriteConfigAsync(string gameId, string path, string content, CancellationToken ct)
    {
        try
        {
            bool modified = await WriteConfigCoreAsync(gameId, path, content, ct).ConfigureAwait(false);
            RecordFile(
                path,
                modified ? GameFileOutcomeStatus.Modified : GameFileOutcomeStatus.Unchanged,
                modified ? null : "Sin cambios: ya estaba aplicado.");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            RecordFileFailure(path, ex);
            throw;
        }
    }

    /// <summary>
    /// The identity check comes first, so an already-optimized file is neither rewritten nor backed
    /// up. The backup is taken before the file is touched, so the store keeps the state from before
    /// the first change. For a file that does not exist, the content is always written.
    /// </summary>
    private async Task<bool> WriteConfigCoreAsync(string gameId, string path, string content, CancellationToken ct)
    {
        if (_fileSystemAccessor.FileExists(path))
        {
            // Si el contenido ya es idéntico, no se reescribe ni cuenta como modificado.
            string current = await _fileSystemAccessor.ReadAllTextAsync(path, ct).ConfigureAwait(false) ?? string.Empty;
            if (string.Equals(current, content, StringComparison.Ordinal))
            {
                return false;
            }
        }

        await _backupStore.EnsureOriginalBackupAsync(gameId, path, ct).ConfigureAwait(false);

        // The read-only flag is cleared for the write and restored in finally, even when the write
        // throws, so a protected file keeps its attribute.
        bool wasReadOnly = FileAttributeHelper.IsReadOnly(path);
        if (wasReadOnly)
        {
            FileAttributeHelper.ClearReadOnly(path);
        }

        try
        {
            // Creates the parent folder when missing, for config paths built for files that do not
            // exist yet.
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !_fileSystemAccessor.DirectoryExists(dir))
            {
                _fileSystemAccessor.CreateDirectory(dir);
            }

            await _fileSystemAccessor.WriteAllTextAsync(path, content, ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            if (wasReadOnly)
            {
                FileAttributeHelper.SetReadOnly(path);
            }
        }
    }

    /// <summary>
    /// Existing text, or empty for a new file, goes through AutoexecBlock.Apply, and the result is
    /// written through WriteConfigAsync, so the same backup and no-change rules apply. Returns the
    /// number of lines given, not the number that changed. Unlike ReadOrTemplateAsync, a read
    /// failure here is not logged by this method.
    /// </summary>
    private async Task<int> ApplyAutoexecBlockAsync(string gameId, string path, IReadOnlyList<string> lines, CancellationToken ct)
    {
        string existing = _fileSystemAccessor.FileExists(path)
            ? await _fileSystemAccessor.ReadAllTextAsync(path, ct).ConfigureAwait(false) ?? string.Empty
            : string.Empty;
        await WriteConfigAsync(gameId, path, AutoexecBlock.Apply(existing, lines), ct).ConfigureAwait(false);
        return lines.Count;
    }

    /// <summary>
    /// Reads once, applies each section in order to the running text, adds up the counts from
    /// IniTextEditor.SetSectionValues, and writes once. For example, sections reporting 3 and 2
    /// return 5.
    /// </summary>
    private async Task<int> WriteIniSectionsAsync(
        string gameId,
        string path,
        CancellationToken ct,
        params (string Section, Dictionary<string, string> Values)[] sections)
    {
        string content = await ReadOrTemplateAsync(gameId, path, ct).ConfigureAwait(false);

        var applied = 0;
        foreach ((string section, Dictionary<string, string> values) in sections)
        {
            content = IniTextEditor.SetSectionValues(content, section, values, out int count);
            applied += count;
        }

        await WriteConfigAsync(gameId, path, content, ct).ConfigureAwait(false);
        return applied;
    }

    /// <summary>
    /// Has two independent parts: the user-data config edit, skipped with a warning when no path
    /// was resolved, and the autoexec block, written only when the cfg folder under the install
    /// exists. An IO failure in the first part propagates, while one in the autoexec part becomes a
    /// warning. If the editor reports 6 applied keys, adding the 7 autoexec lines gives Done(13);
    /// with nothing counted the result is Unhandled with the warnings as its message.
    /// </summary>
    private async Task<TweakOutcome> OptimizeCs2Async(DetectedGame game, CancellationToken ct)
    {
        var count = 0;
        var warnings = new List<string>();

        if (string.IsNullOrEmpty(game.ConfigFilePath))
        {
            warnings.Add("No se encontró el SteamID real de CS2; se omite cs2_video.txt para no escribir en userdata\\0.");
        }
        else
        {
            var tweaks = new Dictionary<string, string>
            {
                ["setting.csm_quality"] = "0",
                ["setting.mat_vsync"] = "0",
                ["setting.mat_motion_blur_enabled"] = "0",
                ["setting.r_low_latency"] = "2",
                ["setting.reflex_low_latency"] = "2",
                ["setting.fullscreen"] = "1"
            };

            string content = await ReadOrTemplateAsync(game.GameProfile.Id, game.ConfigFilePath, ct).ConfigureAwait(false);
            string updated = KeyValuesEditor.Apply(content, tweaks, out int applied);
            await WriteConfigAsync(game.GameProfile.Id, game.ConfigFilePath, updated, ct).ConfigureAwait(false);
            count += applied;
        }

        // Falls back to a name-based lookup when the scan found no install folder. An empty result
        // skips the autoexec part.
        string installDir = game.InstallDirectory ?? _steamLibraryLocator.FindGameInstallPath("Counter-Strike Global Offensive");
        string cfgDir = string.IsNullOrEmpty(installDir) ? string.Empty : Path.Combine(installDir, "game", "csgo", "cfg");

        if (Dir(cfgDir))
        {
            var autoexecLines = new[]
            {
                "fps_max 0",
                "rate 1000000",
                "cl_updaterate 128",
                "cl_interp 0.015625",
                "cl_interp_ratio 1",
                "r_drawtracers_firstperson 0",
                "engine_low_latency_sleep_after_client_tick true"
            };

            string autoexec = Path.Combine(cfgDir, "autoexec.cfg");
            try
            {
                count += await ApplyAutoexecBlockAsync(game.GameProfile.Id, autoexec, autoexecLines, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                RecordFileFailure(autoexec, ex);
                warnings.Add($"No se pudo modificar autoexec.cfg ({ex.Message}).");
            }
        }

        return count > 0
            ? TweakOutcome.Done(count, warnings)
            : TweakOutcome.Unhandled(string.Join(" ", warnings));
    }

    /// <summary>
    /// The returned count is what KeyValuesEditor reports as applied, unlike the line-based
    /// editors, which return the size of their dictionary.
    /// </summary>
    private async Task<int> OptimizeApexAsync(string id, string path, CancellationToken ct)
    {
        var tweaks = new Dictionary<string, string>
        {
            ["setting.cl_ragdoll_maxcount"] = "0",
            ["setting.mat_forceaniso"] = "1",
            ["setting.mat_picmip"] = "2",
            ["setting.particle_cpu_level"] = "0",
            ["setting.r_createmodeldecals"] = "0",
            ["setting.r_decals"] = "0",
            ["setting.r_lod_switch_scale"] = "0.600000",
            ["setting.shadow_enable"] = "0",
            ["setting.shadow_depth_dimen_min"] = "0",
            ["setting.mat_vsync_mode"] = "0",
            ["setting.mat_backbuffer_count"] = "1",
            ["setting.volumetric_lighting"] = "0",
            ["setting.dvs_gpuframetime_min"] = "1",
            ["setting.dvs_gpuframetime_max"] = "1"
        };

        string content = await ReadOrTemplateAsync(id, path, ct).ConfigureAwait(false);
        string updated = KeyValuesEditor.Apply(content, tweaks, out int applied);
        await WriteConfigAsync(id, path, updated, ct).ConfigureAwait(false);
        return applied;
    }

    /// <summary>
    /// Edits the config first, then writes autoexec.cfg in the config's own folder, adding the
    /// three autoexec lines to the editor's count. An IO failure in the autoexec write propagates
    /// after the config has already been written.
    /// </summary>
    private async Task<int> OptimizeDota2Async(string id, string path, CancellationToken ct)
    {
        var tweaks = new Dictionary<string, string>
        {
            ["setting.mat_vsync"] = "0",
            ["setting.csm_quality"] = "0",
            ["setting.r_low_latency"] = "2"
        };

        string content = await ReadOrTemplateAsync(id, path, ct).ConfigureAwait(false);
        string updated = KeyValuesEditor.Apply(content, tweaks, out int applied);
        await WriteConfigAsync(id, path, updated, ct).ConfigureAwait(false);

        string? dotaDir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dotaDir))
        {
            string autoexec = Path.Combine(dotaDir, "autoexec.cfg");
            applied += await ApplyAutoexecBlockAsync(id, autoexec, new[] { "fps_max 0", "rate 1000000", "r_low_latency 2" }, ct).ConfigureAwait(false);
        }

        return applied;
    }

    /// <summary>
    /// Shared by three ids; the flags add extra keys to the same two sections. The dispatcher sets
    /// at most one flag, and marvel would win if both were true. Without flags, five scalability
    /// keys and two settings keys are written.
    /// </summary>
    private async Task<int> OptimizeUnrealIniAsync(string id, string path, CancellationToken ct, bool marvel = false, bool pubg = false)
    {
        var scalability = new Dictionary<string, string>
        {
            ["sg.ShadowQuality"] = "0",
            ["sg.PostProcessQuality"] = "0",
            ["sg.EffectsQuality"] = "0",
            ["sg.FoliageQuality"] = "0",
            ["sg.ShadingQuality"] = "0"
        };

        var settings = new Dictionary<string, string>
        {
            ["bUseVSync"] = "False",
            ["FrameRateLimit"] = "0.000000"
        };

        if (marvel)
        {
            scalability["sg.ResolutionQuality"] = "100.000000";
            scalability["sg.ViewDistanceQuality"] = "2";
            scalability["sg.AntiAliasingQuality"] = "1";
            scalability["sg.TextureQuality"] = "2";
            settings["bUseDynamicResolution"] = "False";
        }
        else if (pubg)
        {
            scalability["sg.MotionBlurQuality"] = "0";
            settings["bMotionBlur"] = "False";
        }

        return await WriteIniSectionsAsync(id, path, ct,
            ("ScalabilityGroups", scalability),
            ("/Script/Engine.GameUserSettings", settings)).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one section; the return value is IniTextEditor's count of applied values.
    /// </summary>
    private Task<int> OptimizeRocketLeagueAsync(string id, string path, CancellationToken ct)
    {
        var system = new Dictionary<string, string>
        {
            ["OneFrameThreadLag"] = "False",
            ["DynamicShadows"] = "False",
            ["DynamicLights"] = "False",
            ["Bloom"] = "False",
            ["DepthOfField"] = "False",
            ["MotionBlur"] = "False",
            ["AllowD3D11"] = "True",
            ["MaxSmoothedFrameRate"] = "240",
            ["LensFlares"] = "False",
            ["AmbientOcclusion"] = "False",
            ["bFocusLossLimitFPS"] = "False"
        };

        return WriteIniSectionsAsync(id, path, ct, ("SystemSettings", system));
    }

    /// <summary>
    /// Writes two sections into one file in a single read-and-write pass, game settings first, then
    /// scalability.
    /// </summary>
    private Task<int> OptimizeFortniteAsync(string id, string path, CancellationToken ct)
    {
        var engine = new Dictionary<string, string>
        {
            ["bShowGrass"] = "False",
            ["bUseVSync"] = "False",
            ["bDisableMouseAcceleration"] = "True",
            ["NVIDIAReflex"] = "2",
            ["bRaytracing"] = "False"
        };

        var scalability = new Dictionary<string, string>
        {
            ["sg.ResolutionQuality"] = "100.000000",
            ["sg.ViewDistanceQuality"] = "3",
            ["sg.ShadowQuality"] = "0",
            ["sg.PostProcessQuality"] = "0",
            ["sg.TextureQuality"] = "0",
            ["sg.EffectsQuality"] = "0",
            ["sg.FoliageQuality"] = "0",
            ["sg.ShadingQuality"] = "0",
            ["sg.GlobalIlluminationQuality"] = "0",
            ["sg.ReflectionQuality"] = "0"
        };

        return WriteIniSectionsAsync(
            id,
            path,
            ct,
            ("/Script/FortniteGame.FortniteGameUserSettings", engine),
            ("ScalabilityGroups", scalability));
    }

    private Task<int> OptimizeValorantAsync(string id, string path, CancellationToken ct)
    {
        var engine = new Dictionary<string, string>
        {
            ["bUseVSync"] = "False",
            ["bEnableNvidiaReflex"] = "True",
            ["bEnableNvidiaReflexBoost"] = "True"
        };

        var scalability = new Dictionary<string, string>
        {
            ["sg.ResolutionQuality"] = "100.000000",
            ["sg.ViewDistanceQuality"] = "1",
            ["sg.ShadowQuality"] = "0",
            ["sg.PostProcessQuality"] = "0",
            ["sg.TextureQuality"] = "0",
            ["sg.EffectsQuality"] = "0",
            ["sg.FoliageQuality"] = "0"
        };

        return WriteIniSectionsAsync(
            id,
            path,
            ct,
            ("/Script/ShooterGame.ShooterGameUserSettings", engine),
            ("ScalabilityGroups", scalability));
    }

    /// <summary>
    /// Two sections. IsOptimizedContent later looks for either WaitVerticalSync=0 or
    /// ShadowsEnabled=0, compared case-sensitively.
    /// </summary>
    private Task<int> OptimizeLolAsync(string id, string path, CancellationToken ct)
    {
        var general = new Dictionary<string, string>
        {
            ["WaitVerticalSync"] = "0",
            ["EnableGrassSwaying"] = "0"
        };

        var performance = new Dictionary<string, string>
        {
            ["ShadowsEnabled"] = "0",
            ["FrameCapType"] = "2",
            ["AutoAcquireTarget"] = "0"
        };

        return WriteIniSectionsAsync(id, path, ct, ("General", general), ("Performance", performance));
    }

    /// <summary>
    /// Two sections. IsOptimizedContent accepts the file when the text contains VSync=0 anywhere.
    /// </summary>
    private Task<int> OptimizeRainbowSixAsync(string id, string path, CancellationToken ct)
    {
        var display = new Dictionary<string, string>
        {
            ["VSync"] = "0",
            ["FPSLimit"] = "0",
            ["MaxGPUBufferedFrame"] = "0"
        };

        var input = new Dictionary<string, string>
        {
            ["RawInputMouseKeyboard"] = "1"
        };

        return WriteIniSectionsAsync(id, path, ct, ("DISPLAY", display), ("INPUT", input));
    }

    /// <summary>
    /// The values include literal double quotes, matching the quoted forms that IsOptimizedContent
    /// tests for, such as ReflexMode = "2".
    /// </summary>
    private Task<int> OptimizeOverwatchAsync(string id, string path, CancellationToken ct)
    {
        var render = new Dictionary<string, string>
        {
            ["ReflexMode"] = "\"2\"",
            ["ReducedBuffering"] = "\"1\"",
            ["VSync"] = "\"0\"",
            ["MaxFrameRate"] = "\"300\"",
            ["DynamicRenderScale"] = "\"0\"",
            ["ShowFPSCounter"] = "\"1\""
        };

        return WriteIniSectionsAsync(id, path, ct, ("Render.13", render));
    }

    private async Task<int> OptimizeWarzoneAsync(string id, string path, CancellationToken ct)
    {
        CpuTopologyInfo topology = _cpuTopologyProvider.GetCpuTopology();
        // Uses the performance-core count when known. Otherwise it takes half the logical cores
        // above 4, or all of them at 4 or fewer, with a floor of 1. Examples: 6 P-cores gives 6; 0
        // P-cores with 16 logical gives 8; 7 logical gives 3; 4 logical gives 4; 0 logical gives
        // 1.
        int workers = topology.PerformanceCoreCount > 0
            ? topology.PerformanceCoreCount
            : Math.Max(1, topology.TotalLogicalCores > 4 ? topology.TotalLogicalCores / 2 : topology.TotalLogicalCores);

        var tweaks = new Dictionary<string, string>
        {
            ["RendererWorkerCount"] = workers.ToString(),
            ["Reflex"] = "2",
            ["VSync"] = "false",
            ["MotionBlur"] = "false",
            ["WeaponMotionBlur"] = "false",
            ["DepthOfField"] = "false",
            ["FidelityFXCAS"] = "true"
        };

        string content = await ReadOrTemplateAsync(id, path, ct).ConfigureAwait(false);

        foreach ((string key, string value) in tweaks)
        {
            // prefix captures the indentation, the key, an optional ":digits.digits" suffix and
            // the "=" with its blanks. The old value is a double-quoted string, a single-quoted
            // string or a word, and suffix keeps the rest of the line. So 'VSync:0.0 = "true" //
            // x' keeps its prefix and comment and gets the new value.
            var pattern = new System.Text.RegularExpressions.Regex(
                @"^(?<prefix>[ \t]*" + System.Text.RegularExpressions.Regex.Escape(key) + @"(?::\d+\.\d+)?[ \t]*=[ \t]*)(?:""[^""]*""|'[^']*'|\w+)(?<suffix>[^\r\n]*)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
            // The replacement always writes the value in double quotes. The fourth argument is the
            // fallback line given to LineConfigEditor.Upsert, in the "key:0.0 = \"value\"" form
            // that IsOptimizedContent checks for.
            content = LineConfigEditor.Upsert(
                content,
                pattern,
                m => m.Groups["prefix"].Value + "\"" + value + "\"" + m.Groups["suffix"].Value,
                $"{key}:0.0 = \"{value}\"");
        }

        await WriteConfigAsync(id, path, content, ct).ConfigureAwait(false);
        // Returns the number of keys attempted, seven, whether or not each line changed.
        return tweaks.Count;
    }

    /// <summary>
    /// Each key is matched with LineConfigEditor.KeyLine, allowing blanks around "=", and the value
    /// replaces everything after the prefix. The fallback line is "KEY = VALUE", which the
    /// flexible-spacing check in IsOptimizedContent accepts.
    /// </summary>
    private async Task<int> OptimizeEaFcAsync(string id, string path, CancellationToken ct)
    {
        var tweaks = new Dictionary<string, string>
        {
            ["WAITFORVSYNC"] = "0",
            ["MSAA_LEVEL"] = "0",
            ["RENDERINGQUALITY"] = "1",
            ["STRAND_BASED_HAIR"] = "0",
            ["CROWD_QUALITY"] = "0",
            ["FULLSCREEN"] = "1",
            ["MAX_FRAME_RATE"] = "0",
            ["TARGET_FRAME_RATE"] = "0",
            ["WINDOWED_BORDERLESS"] = "0",
            ["NIS_AT_FULL_FPS"] = "1"
        };

        string content = await ReadOrTemplateAsync(id, path, ct).ConfigureAwait(false);

        foreach ((string key, string value) in tweaks)
        {
            var pattern = LineConfigEditor.KeyLine(System.Text.RegularExpressions.Regex.Escape(key), @"[ \t]*=[ \t]*");
            content = LineConfigEditor.Upsert(content, pattern, m => m.Groups["prefix"].Value + value, key + " = " + value);
        }

        await WriteConfigAsync(id, path, content, ct).ConfigureAwait(false);
        return tweaks.Count;
    }

    private async Task<int> OptimizeRustAsync(string id, string path, CancellationToken ct)
    {
        // El tamaño del game buffer se elige según la memoria disponible.
        long totalRamGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024 * 1024);
        // The byte count is divided as an integer, so the whole GiB figure is truncated. For
        // example, 31.9 GiB gives 31 and "4096", while 23.9 GiB gives 23 and "2048".
        string gcBuffer = totalRamGb >= 24 ? "4096" : "2048";

        var commands = new Dictionary<string, string>
        {
            ["gc.buffer"] = gcBuffer,
            ["fps.limit"] = "0",
            ["effects.maxgibs"] = "0",
            ["graphics.shadowdistance"] = "0",
            ["grass.on"] = "false",
            ["gfx.ssaa"] = "false",
            ["graphics.waves"] = "0"
        };

        string content = await ReadOrTemplateAsync(id, path, ct).ConfigureAwait(false);
        foreach ((string key, string value) in commands)
        {
            // Keys are separated from values by blanks rather than "=", and values are written
            // quoted. For example, 'fps.limit "0"' is a form RustFpsUnlimited accepts.
            var pattern = LineConfigEditor.KeyLine(System.Text.RegularExpressions.Regex.Escape(key), @"[ \t]+");
            content = LineConfigEditor.Upsert(content, pattern, m => m.Groups["prefix"].Value + "\"" + value + "\"", key + " \"" + value + "\"");
        }

        await WriteConfigAsync(id, path, content, ct).ConfigureAwait(false);

        // Los mismos comandos se repiten en autoexec.cfg, junto a client.cfg.
        string? cfgDir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(cfgDir))
        {
            // The block repeats the same seven commands in the same quoted form. Its line count is
            // not added to the return value, which is the command count.
            var autoexec = commands.Select(kv => kv.Key + " \"" + kv.Value + "\"").ToList();
            await ApplyAutoexecBlockAsync(id, Path.Combine(cfgDir, "autoexec.cfg"), autoexec, ct).ConfigureAwait(false);
        }

        return commands.Count;
    }

    /// <summary>
    /// Sets three keys after parsing the existing JSON; missing or blank text is treated as an
    /// empty object. A non-object root throws InvalidDataException, and invalid JSON throws
    /// JsonException; ApplyOptimizationAsync turns both into a failure message. Output is indented
    /// only if the old text contained a newline.
    /// </summary>
    private async Task<int> OptimizeAimLabAsync(string id, string path, CancellationToken ct)
    {
        string existing = _fileSystemAccessor.FileExists(path)
            ? await _fileSystemAccessor.ReadAllTextAsync(path, ct).ConfigureAwait(false) ?? string.Empty
            : "{}";

        var root = System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrWhiteSpace(existing) ? "{}" : existing)
                       as System.Text.Json.Nodes.JsonObject
                   ?? throw new System.IO.InvalidDataException("config.json de Aim Lab no es un objeto JSON; no se modifica.");

        root["raw_input"] = true;
        root["shadow_quality"] = 0;
        root["exclusive_fullscreen"] = true;

        await WriteConfigAsync(id, path, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = existing.Contains('\n') }), ct).ConfigureAwait(false);
        // Always reports three tweaks, whatever the previous values were.
        return 3;
    }

    private readonly record struct EaFcInstall(int Version, string Dir);

    /// <summary>
    /// Highest version first. When no install is found, ResolveEaFc searches config folders in this
    /// order. int.Parse on these digit literals cannot fail.
    /// </summary>
    private static readonly string[] FcVersions = { "27", "26", "25", "24" };

    /// <summary>
    /// Done carries a count and optional warnings. Unhandled carries zero and its reason as the
    /// only warning, which ApplyOptimizationAsync shows as the failure message.
    /// </summary>
    private readonly record struct TweakOutcome(bool Handled, int Count, IReadOnlyList<string> Warnings)
    {
        public static TweakOutcome Done(int count, IReadOnlyList<string>? warnings = null) =>
            new(true, count, warnings ?? Array.Empty<string>());

        public static TweakOutcome Unhandled(string reason) => new(false, 0, new[] { reason });
    }
}
