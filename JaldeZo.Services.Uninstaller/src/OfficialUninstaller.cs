using System.Diagnostics;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Runs the official uninstaller of an installed program (Add/Remove Programs
/// command or Steam) and waits for its termination.
/// </summary>
public sealed class OfficialUninstaller
{
    /// <summary>
    /// Codes that mean "success" for uninstallers beyond 0: 3010 (reboot
    /// required) and 1641 (reboot initiated).
    /// </summary>
    private static readonly int[] SuccessExitCodes = [0, 3010, 1641];
    /// <summary>
    /// Exit code that marks a launch the runner or launcher refused; with non-empty standard error
    /// it is reported as a launch failure rather than an uninstaller failure.
    /// </summary>
    private const int LaunchRefusedExitCode = -2;

    /// <summary>
    /// ERROR_ELEVATION_REQUIRED: returned when an uninstaller demands
    /// administrator privileges it was not given.
    /// </summary>
    private const int ElevationRequiredExitCode = 740;

    private readonly IProcessRunner _processRunner;
    private readonly IFileSystemAccessor _fileSystem;
    private readonly IRegistryAccessor? _registry;
    private readonly SteamUninstallWaiter _steam;
    private readonly IUnelevatedProcessLauncher _unelevated;
    private readonly UninstallerLocationTrust _locationTrust;

    public OfficialUninstaller(
        IProcessRunner processRunner,
        IFileSystemAccessor fileSystem,
        IRegistryAccessor? registry,
        SteamUninstallWaiter? steam = null,
        IUnelevatedProcessLauncher? unelevatedLauncher = null,
        IPathAclReader? aclReader = null)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _registry = registry;
        // Steam uninstalls reuse the same filesystem and registry, so the install check and the
        // Steam waiter look at the same evidence.
        _steam = steam ?? new SteamUninstallWaiter(fileSystem, registry, new ShellExecuteLauncher());
        _unelevated = unelevatedLauncher ?? new ShellTokenProcessLauncher();
        // Trust is fixed at construction: the trusted roots are read once, so later changes to the
        // default roots do not affect an existing instance.
        _locationTrust = new UninstallerLocationTrust(aclReader ?? new WindowsPathAclReader(), UninstallerLocationTrust.DefaultTrustedRoots());
    }

    /// <summary>
    /// Runs the previously accepted <paramref name="command"/> of
    /// <paramref name="app"/>, waits until it terminates or
    /// <paramref name="timeout"/> elapses, and reports whether the program is
    /// gone. Never throws for normal uninstaller failures.
    /// </summary>
    public async Task<OfficialUninstallResult> RunAsync(
        InstalledApplication app,
        ParsedUninstallCommand command,
        TimeSpan timeout,
        bool requiresElevation,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(command);

        try
        {
            // A Steam app id takes precedence over the file name: such commands are never run
            // through the process runner or the unelevated launcher.
            return command.SteamAppId is not { } appId
                ? await RunProcessAsync(app, command, timeout, requiresElevation, progress, cancellationToken).ConfigureAwait(false)
                : await RunSteamAsync(appId, command, timeout, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Official uninstaller failed: {ex.Message}");
            return new OfficialUninstallResult(false, $"El desinstalador oficial no pudo ejecutarse: {ex.Message}", -1, false);
        }
    }

    private async Task<OfficialUninstallResult> RunSteamAsync(
        int appId,
        ParsedUninstallCommand command,
        TimeSpan timeout,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // A file name containing "://" is a protocol URI, not an executable, so no direct exe is
        // passed and the waiter must use its own launch path.
        var directExe = command.FileName.Contains("://", StringComparison.Ordinal)
            ? null
            : command.FileName;

        var outcome = await _steam.UninstallAsync(appId, directExe, timeout, SteamUninstallWaiter.DefaultPollInterval, progress, ct)
            .ConfigureAwait(false);

        return outcome.Outcome == SteamUninstallOutcome.Completed
            ? new OfficialUninstallResult(true, Message: null, ExitCode: 0, TimedOut: false)
            : new OfficialUninstallResult(
                false,
                $"{outcome.Message} No se purgan residuos.",
                ExitCode: -1,
                outcome.Outcome == SteamUninstallOutcome.TimedOut);
    }

    private async Task<OfficialUninstallResult> RunProcessAsync(
        InstalledApplication app,
        ParsedUninstallCommand command,
        TimeSpan timeout,
        bool requiresElevation,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // The launch mode is chosen before anything runs; requiresElevation only matters in
        // Elevated mode, because the unelevated launcher never receives it.
        var mode = ChooseLaunchMode(app, command);

        progress?.Report(DescribeLaunch(app, mode));

        var run = mode == LaunchMode.Elevated
            ? await _processRunner.RunAsync(
                    command.FileName,
                    command.Arguments,
                    timeout,
                    requiresElevation,
                    ct)
                .ConfigureAwait(false)
            : await _unelevated.RunAsync(command.FileName, command.Arguments, timeout, ct)
                .ConfigureAwait(false);

        // A timeout overrides the exit code: a run that timed out is never a success, even if it
        // reports 0.
        if (!run.TimedOut && SuccessExitCodes.Contains(run.ExitCode))
        {
            return new OfficialUninstallResult(true, Message: null, run.ExitCode, TimedOut: false);
        }

        // The untrusted-location check comes before the generic -2 check so a refusal there is
        // explained as the protection, including 740 which the generic branch would not catch.
        if (mode == LaunchMode.UnelevatedUntrustedLocation && IsLaunchOrElevationRefusal(run))
        {
            return new OfficialUninstallResult(
                false,
                DescribeUntrustedLocationFailure(app, command, run),
                run.ExitCode,
                TimedOut: false);
        }

        if (run.ExitCode == LaunchRefusedExitCode &&
            !string.IsNullOrWhiteSpace(run.StandardError))
        {
            return new OfficialUninstallResult(
                false,
                $"No se pudo lanzar el desinstalador oficial: {run.StandardError.Trim()} No se purgan residuos.",
                run.ExitCode,
                TimedOut: false);
        }

        // Registry or folder presence is probed only after failure, so the message can say whether
        // a failed or timed-out uninstaller actually removed the program.
        progress?.Report("Comprobando si la aplicación sigue instalada…");
        var installState = DescribeInstallState(IsStillInstalled(app));
        // Minutes are rounded and never below 1, e.g. a 20-second timeout reports "1 min" and 150
        // seconds reports "3 min".
        var minutes = Math.Max(1, (int)Math.Round(timeout.TotalMinutes));

        var message = run.TimedOut
            ? $"El desinstalador no terminó en {minutes} min; {installState}. No se purgan residuos."
            : $"El desinstalador oficial falló (código {run.ExitCode}); {installState}. No se purgan residuos.";

        return new OfficialUninstallResult(false, message, run.ExitCode, run.TimedOut);
    }

    /// <summary>
    /// Decides how the uninstaller must be launched. Per-user and unknown-scope
    /// programs never get elevation. Machine-wide programs go through the
    /// process runner only when their uninstaller's location is trusted for
    /// elevation; otherwise they run unelevated and may refuse (exit -2 / 740).
    /// </summary>
    private LaunchMode ChooseLaunchMode(InstalledApplication app, ParsedUninstallCommand command)
    {
        // Anything not proven machine-wide, including unknown scope, runs without elevation.
        if (!UninstallEntryTrust.IsMachineWide(app))
            return LaunchMode.UnelevatedPerUser;

        return _locationTrust.IsTrustedForElevation(command.FileName)
            ? LaunchMode.Elevated
            : LaunchMode.UnelevatedUntrustedLocation;
    }

    private static string DescribeLaunch(InstalledApplication app, LaunchMode mode) => mode switch
    {
        LaunchMode.Elevated => $"Ejecutando el desinstalador oficial de {app.DisplayName}…",
        LaunchMode.UnelevatedPerUser =>
            $"Ejecutando el desinstalador oficial de {app.DisplayName} sin privilegios de administrador (instalación por usuario)…",
        _ =>
            $"Ejecutando el desinstalador oficial de {app.DisplayName} sin privilegios de administrador (su carpeta la pueden modificar otros usuarios)…"
    };

    /// <summary>
    /// True when the uninstaller could not be started or refused elevation.
    /// </summary>
    private static bool IsLaunchOrElevationRefusal(ProcessRunResult run)
        => !run.TimedOut &&
           run.ExitCode is LaunchRefusedExitCode or ElevationRequiredExitCode;

    /// <summary>
    /// Failure reason for an uninstaller executed without elevation because
    /// its location is not trusted. Reporting it explains the protection
    /// instead of implying that the program itself failed.
    /// </summary>
    private static string DescribeUntrustedLocationFailure(
        InstalledApplication app,
        ParsedUninstallCommand command,
        ProcessRunResult run)
    {
        // A bare file name has no directory, so the name itself is shown as the folder.
        var folder = Path.GetDirectoryName(command.FileName) ?? command.FileName;
        // Standard error wins over the 740 explanation; a -2 with no error text adds no reason.
        var reason = !string.IsNullOrWhiteSpace(run.StandardError)
            ? $" ({run.StandardError.Trim()})"
            : run.ExitCode == ElevationRequiredExitCode
                ? " (el desinstalador exige privilegios de administrador, código 740)"
                : string.Empty;

        return $"El desinstalador de {app.DisplayName} está en una carpeta que otros usuarios del equipo pueden modificar ({folder}). " +
               $"Por seguridad no se ejecuta con privilegios de administrador y sin ellos no pudo completarse{reason}. " +
               "Si confías en él, ejecútalo manualmente desde esa carpeta. No se purgan residuos.";
    }

    private static string DescribeInstallState(bool? installed)
        => installed switch
        {
            true => "la aplicación sigue instalada",
            false => "la aplicación ya no está instalada",
            null => "no se pudo comprobar si la aplicación sigue instalada"
        };

    /// <summary>
    /// Whether this program still appears installed: its registry key is
    /// still present, or (when no key is known) its install folder still
    /// exists. <c>null</c> when there is no evidence to check or the check
    /// could not be performed.
    /// </summary>
    public bool? IsStillInstalled(InstalledApplication app)
    {
        try
        {
            // The registry key, when known, is the only evidence used: an install folder left
            // behind does not count once a key path exists.
            if (_registry is not null && !string.IsNullOrWhiteSpace(app.RegistryKeyPath))
            {
                return _registry.KeyExists(app.RegistryKeyPath);
            }

            if (!string.IsNullOrWhiteSpace(app.InstallLocation))
            {
                return _fileSystem.DirectoryExists(app.InstallLocation);
            }

            // null means no evidence, so callers must not read it as "removed".
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Trace.TraceWarning($"No se pudo comprobar si la app sigue instalada: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// How an accepted uninstaller command must be launched.
    /// </summary>
    private enum LaunchMode
    {
        /// <summary>Launched through the process runner, elevated when required.</summary>
        Elevated,

        /// <summary>Per-user program: no elevation.</summary>
        UnelevatedPerUser,

        /// <summary>Machine-wide but its location is not trusted: no elevation.</summary>
        UnelevatedUntrustedLocation
    }
}
