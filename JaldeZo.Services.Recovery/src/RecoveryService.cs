/*
 * Runs the Windows repair tools (sfc, dism, chkdsk) through the injected process runner and turns
 * their output into result records. Licence reading and the browser and game-save backups are
 * handed straight to collaborators. Each repair first checks the options that need confirmation,
 * such as /ResetBase and chkdsk /f, and refuses them unless the confirming overload was called
 * with true. It then checks elevation and returns a RequiresAdmin result without launching
 * anything. Every launch goes through RunToolAsync with one shared timeout. The SFC result is
 * built from the tool run plus the CBS.log lines written since the run began.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Windows repair and recovery: SFC, DISM (scan, restore, component cleanup), CHKDSK, licence
/// key read-out and the browser and game-save backups. Repairs need administrator rights and
/// report <see cref="RepairStatus.RequiresAdmin"/> without running anything otherwise; the
/// operations that change the system for good or copy sensitive data need explicit confirmation.
/// </summary>
public sealed class RecoveryService : IRecoveryService, IRecoveryConfirmedOperations
{
    private const string CheckDiskOperation = "CheckDisk";
    /// <summary>
    /// One limit for every tool launched here; a full DISM RestoreHealth or chkdsk pass can take
    /// many minutes.
    /// </summary>
    private static readonly TimeSpan RepairTimeout = TimeSpan.FromMinutes(90);
    /// <summary>
    /// Accepts exactly one letter and a colon, so "C:" matches while "C", "C:\" and "CC:" do not.
    /// </summary>
    private static readonly Regex VolumePattern = new(@"^[A-Za-z]:$", RegexOptions.CultureInvariant);

    private readonly IProcessRunner _processRunner;
    private readonly ICbsLogParser _cbsLogParser;
    private readonly IDismOutputParser _dismOutputParser;
    private readonly ILicenseExtractor _licenseExtractor;
    private readonly IRegistryAccessor _registry;
    private readonly IElevationChecker _elevation;
    private readonly IGameSaveHarvester _gameSaves;
    private readonly IBrowserBackupHarvester _browsers;
    /// <summary>
    /// Injectable clock so tests can fix the SFC window boundary.
    /// </summary>
    private readonly Func<DateTime> _localNow;
    private readonly string _cbsLogPath;

    public RecoveryService(
        IProcessRunner processRunner,
        ICbsLogParser cbsLogParser,
        IDismOutputParser dismOutputParser,
        ILicenseExtractor licenseExtractor,
        IRegistryAccessor registry,
        IFileSystemAccessor fileSystem,
        IElevationChecker? elevationChecker = null,
        IGameSaveHarvester? gameSaveHarvester = null,
        IBrowserBackupHarvester? browserBackupHarvester = null,
        Func<DateTime>? localNow = null,
        string? cbsLogPath = null)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _cbsLogParser = cbsLogParser ?? throw new ArgumentNullException(nameof(cbsLogParser));
        _dismOutputParser = dismOutputParser ?? throw new ArgumentNullException(nameof(dismOutputParser));
        _licenseExtractor = licenseExtractor ?? throw new ArgumentNullException(nameof(licenseExtractor));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        // The file system is only used to build the default harvesters, but it is checked even
        // when both harvesters are supplied, so null always throws here.
        ArgumentNullException.ThrowIfNull(fileSystem);
        _elevation = elevationChecker ?? new WindowsElevationChecker();
        _gameSaves = gameSaveHarvester ?? new GameSaveHarvester(fileSystem);
        _browsers = browserBackupHarvester ?? new BrowserBackupHarvester(fileSystem);
        // CBS.log stamps are local time, so the SFC window boundary is taken on the same clock.
        _localNow = localNow ?? (() => DateTime.Now);
        // Without an override this resolves to Logs\CBS\CBS.log under the Windows folder.
        _cbsLogPath = cbsLogPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", "CBS", "CBS.log");
    }

    /// <inheritdoc />
    public async Task<RepairOperationResult> RunSystemFileCheckerAsync(CancellationToken cancellationToken = default)
    {
        if (!_elevation.IsElevated()) return RequiresAdmin("SystemFileChecker");

        // CBS stamps have whole seconds, so the boundary is cut to the second SFC starts in.
        var now = _localNow();
        // Drops the sub-second ticks, so 10:15:42.730 becomes 10:15:42.000. A CBS entry stamped
        // 10:15:42 is then not placed before the boundary. The boundary is taken before sfc
        // starts, so every line it writes falls after it.
        var start = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        var run = await RunToolAsync("sfc.exe", "/scannow", cancellationToken).ConfigureAwait(false);

        // Stays null when the log cannot be read, and the builder then gets only the process
        // result.
        CbsParseResult? cbs = null;
        try
        {
            // Only the lines from the start boundary onward reach the parser, so older SFC runs in
            // the same log are not counted.
            cbs = await _cbsLogParser.ParseLinesAsync(
                CbsLogWindowReader.ReadSinceAsync(_cbsLogPath, start, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are absorbed; any other exception, including
            // cancellation, propagates to the caller.
            Trace.TraceWarning($"No se pudo leer CBS.log: {ex.Message}");
        }

        return SfcResultBuilder.Build(run, cbs, _cbsLogPath);
    }

    /// <inheritdoc />
    public async Task<RepairOperationResult> RunDismScanHealthAsync(CancellationToken cancellationToken = default)
    {
        if (!_elevation.IsElevated()) return RequiresAdmin("DISM ScanHealth");

        var run = await RunToolAsync("dism.exe", "/Online /Cleanup-Image /ScanHealth", cancellationToken).ConfigureAwait(false);
        // The parser sees only stdout and the exit code, so the run's duration is copied onto its
        // result afterwards.
        return _dismOutputParser.ParseScanHealth(run.StandardOutput, run.ExitCode) with { Duration = run.Duration };
    }

    /// <inheritdoc />
    public async Task<RepairOperationResult> RunDismRestoreHealthAsync(CancellationToken cancellationToken = default)
    {
        if (!_elevation.IsElevated()) return RequiresAdmin("DISM RestoreHealth");

        var run = await RunToolAsync("dism.exe", "/Online /Cleanup-Image /RestoreHealth", cancellationToken).ConfigureAwait(false);
        return _dismOutputParser.ParseRestoreHealth(run.StandardOutput, run.ExitCode) with { Duration = run.Duration };
    }

    /// <summary>Without confirmation: a /ResetBase request is refused.</summary>
    public Task<ComponentCleanupResult> CleanupComponentStoreAsync(bool resetBase = false, CancellationToken cancellationToken = default)
        => CleanupComponentStoreAsync(resetBase, confirmResetBase: false, cancellationToken);

    /// <inheritdoc />
    public async Task<ComponentCleanupResult> CleanupComponentStoreAsync(
        bool resetBase,
        bool confirmResetBase,
        CancellationToken cancellationToken = default)
    {
        // This check comes before the elevation check, so an unconfirmed /ResetBase is refused
        // even when running as administrator or not.
        if (resetBase && !confirmResetBase)
        {
            // Reports zero and false for the remaining fields, because nothing was run.
            return new ComponentCleanupResult(0, 0, false, RepairStatus.Failed,
                "/ResetBase hace permanentes las actualizaciones instaladas (ya no podrán desinstalarse) y requiere confirmación explícita.");
        }

        if (!_elevation.IsElevated())
        {
            return new ComponentCleanupResult(0, 0, false, RepairStatus.RequiresAdmin, AdminMessage);
        }

        // For example, resetBase true gives "/Online /Cleanup-Image /StartComponentCleanup
        // /ResetBase".
        var arguments = "/Online /Cleanup-Image /StartComponentCleanup" + (resetBase ? " /ResetBase" : string.Empty);
        var run = await RunToolAsync("dism.exe", arguments, cancellationToken).ConfigureAwait(false);
        // resetBase is passed on so the parser can tell which kind of cleanup ran.
        return _dismOutputParser.ParseComponentCleanup(run.StandardOutput, resetBase, run.ExitCode);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<LicenseInfo>> ExtractLicensesAsync(CancellationToken cancellationToken = default)
        => _licenseExtractor.ExtractAllLicensesAsync(_processRunner, _registry, cancellationToken);

    /// <summary>Without confirmation: a repair pass (/f) is refused.</summary>
    public Task<RepairOperationResult> RunCheckDiskAsync(string volume, bool fixErrors = false, CancellationToken cancellationToken = default)
        => RunCheckDiskAsync(volume, fixErrors, confirmFix: false, cancellationToken);

    /// <inheritdoc />
    public async Task<RepairOperationResult> RunCheckDiskAsync(
        string volume,
        bool fixErrors,
        bool confirmFix,
        CancellationToken cancellationToken = default)
    {
        // A null volume becomes empty and fails the pattern; surrounding spaces are trimmed, so "
        // c: " is accepted as "c:".
        var target = volume?.Trim() ?? string.Empty;
        if (!VolumePattern.IsMatch(target))
        {
            // The message echoes the caller's original input, not the trimmed value.
            return Result(CheckDiskOperation, RepairStatus.Failed, $"Volumen no válido: '{volume}'. Use una letra de unidad, por ejemplo C:.");
        }

        // Volume validation runs first, then confirmation, then elevation, so a bad volume is
        // reported before either of the others.
        if (fixErrors && !confirmFix)
        {
            return Result(CheckDiskOperation, RepairStatus.Failed,
                "Reparar errores (chkdsk /f) escribe en el volumen y requiere confirmación explícita.");
        }

        if (!_elevation.IsElevated()) return RequiresAdmin(CheckDiskOperation);

        // For example, target "C:" with fixErrors gives "C: /scan /f"; without it, a read-only "C:
        // /scan".
        var run = await RunToolAsync("chkdsk.exe", $"{target} /scan" + (fixErrors ? " /f" : string.Empty), cancellationToken)
            .ConfigureAwait(false);
        // The mapper gets fixErrors and the volume because the same exit code can mean different
        // things for a scan and a repair pass.
        var (status, summary) = ChkdskResultMapper.Map(run, fixErrors, target);
        return Result(CheckDiskOperation, status, summary) with { Duration = run.Duration };
    }

    /// <summary>Without acknowledgement: always a rejection.</summary>
    public Task<UserDataBackupResult> BackupBrowserProfilesAsync(string targetDirectory, CancellationToken cancellationToken = default)
        => _browsers.HarvestAsync(targetDirectory, cancellationToken);

    /// <inheritdoc />
    public Task<UserDataBackupResult> BackupBrowserProfilesAsync(
        string targetDirectory,
        bool acknowledgeSensitiveData,
        CancellationToken cancellationToken = default)
        => _browsers.HarvestAsync(targetDirectory, acknowledgeSensitiveData, cancellationToken);

    /// <summary>Without acknowledgement: always a rejection.</summary>
    public Task<UserDataBackupResult> BackupGameSavesAsync(string targetDirectory, CancellationToken cancellationToken = default)
        => _gameSaves.HarvestAsync(targetDirectory, cancellationToken);

    /// <inheritdoc />
    public Task<UserDataBackupResult> BackupGameSavesAsync(
        string targetDirectory,
        bool acknowledgeSensitiveData,
        CancellationToken cancellationToken = default)
        => _gameSaves.HarvestAsync(targetDirectory, acknowledgeSensitiveData, cancellationToken);

    private const string AdminMessage = "Esta operación requiere ejecutar JaldeZo como administrador.";

    /// <summary>
    /// Every repair goes through here, so all of them share RepairTimeout and ask the runner for
    /// elevation.
    /// </summary>
    private Task<ProcessRunResult> RunToolAsync(string tool, string arguments, CancellationToken ct)
        => _processRunner.RunAsync(tool, arguments, RepairTimeout, requiresElevation: true, ct);

    private static RepairOperationResult RequiresAdmin(string operation)
        => Result(operation, RepairStatus.RequiresAdmin, AdminMessage);

    /// <summary>
    /// Duration stays at its default unless a caller adds it with a with-expression, as the DISM
    /// and chkdsk paths do.
    /// </summary>
    private static RepairOperationResult Result(string operation, RepairStatus status, string summary) => new()
    {
        OperationName = operation,
        Status = status,
        Summary = summary
    };
}
