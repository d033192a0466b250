/*
 * Runs a full uninstall for one discovered application. It resolves the uninstall command,
 * requires a restore point or an explicit waiver, and runs the official uninstaller. It then scans
 * the registry, file system, scheduled tasks and services for leftovers and passes the user's
 * selection to a PurgeExecutor, which quarantines items under a rollback manifest. Scanning and
 * purging share one PathGuard. Scan failures are collected as text rather than thrown, so an
 * incomplete scan still yields a report, but one marked unsuccessful. A dry run only builds the
 * plan, and rollback goes straight to the executor with a manifest path.
 */
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.SafetyNet;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Full uninstall workflow ("Uninstall and erase all traces"): runs the app's
/// official uninstaller, resolves the residual traces it left behind and
/// quarantines the selection into a restorable rollback manifest.
/// </summary>
public sealed class DeepUninstallerService : IDeepUninstallerService
{
    // Where quarantine manifests and backups live unless the caller overrides it.
    public static string DefaultQuarantineRoot { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "JaldeZo",
            "Quarantine");

    // GUID-like registry key name (Inno/MSI style), optionally braced.
    private static readonly Regex GuidPattern = new(
        @"^\{?[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\}?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a key path ending in "\Uninstall\Steam App" followed by digits, ignoring case, and
    /// captures the digits as "id"; it is used only to drop that one entry from a purge plan.
    /// </summary>
    private static readonly Regex SteamEntryKey = new(
        @"\\Uninstall\\Steam App (?<id>\d+)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Characters the restore point service refuses in a description.</summary>
    private static readonly Regex DescriptionUnsafeChars = new(
        @"[^\p{L}\p{N} _\-.,:;()\[\]#+/&']",
        RegexOptions.CultureInvariant);

    private readonly IAppDiscoveryEngine _appDiscoveryEngine;
    private readonly IRegistryResidualScanner _registryResidualScanner;
    private readonly IFileSystemResidualScanner _fileSystemResidualScanner;
    private readonly IFileSystemAccessor _fileSystemAccessor;
    private readonly IProcessRunner _processRunner;
    private readonly ISafetyNetService? _safetyNetService;
    /// <summary>
    /// The same PathGuard instance goes to the PurgeExecutor and to every TaskServiceScanner built
    /// in BuildPlanAsync, so planning and purging check paths with identical rules.
    /// </summary>
    private readonly PathGuard _pathGuard;
    private readonly PurgeExecutor _executor;
    private readonly OfficialUninstaller _official;

    /// <summary>
    /// The registry accessor is null-checked but not stored: it only reaches the executor and
    /// OfficialUninstaller. Missing optional parts get defaults: a FileSystemQuarantineStore, a new
    /// PathGuard and a DateTime.UtcNow clock. A null safety net service makes every real uninstall
    /// fail unless AllowWithoutRestorePoint is set.
    /// </summary>
    public DeepUninstallerService(
        IAppDiscoveryEngine appDiscoveryEngine,
        IRegistryResidualScanner registryResidualScanner,
        IFileSystemResidualScanner fileSystemResidualScanner,
        IRegistryAccessor registryAccessor,
        IFileSystemAccessor fileSystemAccessor,
        IProcessRunner processRunner,
        ISafetyNetService? safetyNetService = null,
        IQuarantineStore? quarantineStore = null,
        PathGuard? pathGuard = null,
        Func<DateTime>? utcNow = null,
        SteamUninstallWaiter? steamWaiter = null)
    {
        _appDiscoveryEngine = appDiscoveryEngine ?? throw new ArgumentNullException(nameof(appDiscoveryEngine));
        _registryResidualScanner = registryResidualScanner ?? throw new ArgumentNullException(nameof(registryResidualScanner));
        _fileSystemResidualScanner = fileSystemResidualScanner ?? throw new ArgumentNullException(nameof(fileSystemResidualScanner));
        ArgumentNullException.ThrowIfNull(registryAccessor);
        _fileSystemAccessor = fileSystemAccessor ?? throw new ArgumentNullException(nameof(fileSystemAccessor));
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _safetyNetService = safetyNetService;
        _pathGuard = pathGuard ?? new PathGuard();

        // The executor gets a one-element root array holding DefaultQuarantineRoot, independent of
        // any QuarantineRoot later passed in options.
        _executor = new PurgeExecutor(
            registryAccessor,
            fileSystemAccessor,
            processRunner,
            quarantineStore ?? new FileSystemQuarantineStore(),
            _pathGuard,
            utcNow ?? (() => DateTime.UtcNow),
            new[] { DefaultQuarantineRoot });

        _official = new OfficialUninstaller(
            processRunner, fileSystemAccessor, registryAccessor, steamWaiter);
    }

    public Task<IReadOnlyList<InstalledApplication>> DiscoverInstalledAppsAsync(CancellationToken cancellationToken = default)
        => _appDiscoveryEngine.DiscoverApplicationsAsync(cancellationToken);

    /// <summary>
    /// The query carries only name and publisher, with no install location and no GUIDs, so
    /// matching rests on the name. Unlike PlanPurgeAsync, no uninstall entry is filtered out, and
    /// the plan's ScanErrors are not copied into the result.
    /// </summary>
    public async Task<ResidualScanResult> ScanForResidualsAsync(
        string appName,
        string? publisher = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(appName))
        {
            throw new ArgumentException("Application name cannot be empty.", nameof(appName));
        }

        var plan = await BuildPlanAsync(
            new ResidualQuery(appName, publisher, null, Array.Empty<string>()),
            cancellationToken);

        return new ResidualScanResult
        {
            SearchedAppName = appName,
            OrphanedRegistryKeys = plan.RegistryKeys,
            OrphanedDirectories = plan.Directories,
            OrphanedFiles = plan.Files,
            OrphanedScheduledTasks = plan.ScheduledTasks,
            OrphanedServices = plan.Services,
            TotalOrphanedSizeBytes = plan.TotalSizeBytes
        };
    }

    public async Task<PurgePlan> PlanPurgeAsync(InstalledApplication app, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(app);
        // QueryFor adds the install location and any GUID-shaped registry key name, which gives
        // the scanners more to match on than a name search.
        var plan = await BuildPlanAsync(QueryFor(app), cancellationToken).ConfigureAwait(false);
        return ExcludeSteamUninstallEntry(app, plan);
    }

    /// <summary>
    /// The Steam uninstaller removes its own <c>Steam App N</c> Uninstall
    /// registry entry itself. Leaving it in the plan means the interactive
    /// traces step asks the user about a key that no longer exists; removing
    /// it at that point is what the official uninstall already does.
    /// </summary>
    private static PurgePlan ExcludeSteamUninstallEntry(InstalledApplication app, PurgePlan plan)
    {
        // Picks the quiet uninstall string when it is not blank, otherwise the regular one, the
        // same choice ResolveCommand makes; when no app id can be read from it, the plan comes
        // back unchanged.
        if (!SteamUninstallUri.TryGetAppId(
                string.IsNullOrWhiteSpace(app.QuietUninstallString) ? app.UninstallString : app.QuietUninstallString,
                out var appId))
        {
            return plan;
        }

        var filtered = plan.RegistryKeys
            .Where(k =>
            {
                var match = SteamEntryKey.Match(k);
                // With appId 440, a key ending "\Uninstall\Steam App 440" is dropped, while "Steam
                // App 4400" stays, because the anchored group must equal "440" exactly.
                return !(match.Success && match.Groups["id"].Value == appId.ToString());
            })
            .ToList();
        // When nothing was removed, the same plan instance is returned; otherwise a copy is made
        // with `with`, sharing every other list.
        return filtered.Count == plan.RegistryKeys.Count ? plan : plan with { RegistryKeys = filtered };
    }

    public async Task<UninstallResult> DeepUninstallAsync(
        InstalledApplication app,
        CancellationToken cancellationToken = default)
    {
        // Null selection and options mean default DeepUninstallOptions and no purge: after the
        // official uninstaller, the flow returns once the plan is built.
        var report = await UninstallAsync(app, null, null, cancellationToken);
        return report.Result;
    }

    public async Task<DeepUninstallReport> UninstallAsync(
        InstalledApplication app,
        ResidualSelection? selection,
        DeepUninstallOptions? options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(app);
        if (string.IsNullOrWhiteSpace(app.DisplayName))
        {
            throw new ArgumentException("Application display name cannot be empty.", nameof(app));
        }

        options ??= new DeepUninstallOptions();

        // This check precedes the dry-run branch, so even a preview is refused for a system
        // component.
        if (app.IsSystemComponent)
        {
            return Failed(app, $"Cannot uninstall system component '{app.DisplayName}'.");
        }

        if (options.DryRun)
        {
            // Preview only: nothing is touched and no safety net/manifest is created.
            var plan = await PlanPurgeAsync(app, cancellationToken).ConfigureAwait(false);
            return new DeepUninstallReport
            {
                DryRun = true,
                Plan = plan,
                Result = Result(app, true, Array.Empty<UninstallPhase>())
            };
        }

        return await RunUninstallAsync(app, selection, options, cancellationToken).ConfigureAwait(false);
    }

    public Task<bool> RollbackUninstallAsync(string rollbackFilePath, CancellationToken cancellationToken = default)
        => _executor.RollbackAsync(rollbackFilePath, cancellationToken);

    private async Task<DeepUninstallReport> RunUninstallAsync(
        InstalledApplication app,
        ResidualSelection? selection,
        DeepUninstallOptions options,
        CancellationToken ct)
    {
        // Resolve and validate the uninstaller before touching anything.
        var command = ResolveCommand(app);
        // A null command (both uninstall strings blank) is not an error: the official phase is
        // skipped and the flow goes straight to traces. An invalid parse fails before any restore
        // point is made.
        if (command != null && !command.IsValid)
        {
            return Failed(app, command.Error!);
        }

        // Gate: everything after this point changes the system, so a restore
        // point (or an explicit waiver) must be in place first.
        var safetyError = await EnsureRestorePointAsync(app, options, ct).ConfigureAwait(false);
        // The restore point is requested even when there is no command and the selection turns out
        // empty.
        if (safetyError != null)
        {
            return Failed(app, safetyError);
        }

        var phases = new List<UninstallPhase>();

        // Phase 1: official uninstaller. A failure aborts here: the app is
        // still installed, so purging residuals now would damage it.
        if (command != null)
        {
            // Only a result that reports Succeeded lets the flow go on to the traces step.
            var official = await _official.RunAsync(
                app,
                command.Command!,
                options.UninstallerTimeout,
                requiresElevation: true,
                progress: options.Progress,
                cancellationToken: ct).ConfigureAwait(false);

            if (!official.Succeeded)
            {
                // This failure report has no Plan and no completed phases, although the
                // uninstaller has already run.
                return Failed(app, official.Message ?? "El desinstalador oficial no terminó correctamente.");
            }

            phases.Add(UninstallPhase.OfficialUninstall);
        }

        // Phase 2: residual traces (only once the app is really gone — or never gone).
        var plan = await PlanPurgeAsync(app, ct).ConfigureAwait(false);

        // With nothing selected, the plan is returned for the caller to choose from, and success
        // lists only the official phase, if it ran.
        if (selection == null || selection.IsEmpty)
        {
            return new DeepUninstallReport { Plan = plan, Result = Result(app, true, phases.ToArray()) };
        }

        // The executor gets the GUIDs taken from the registry key name, and the options'
        // quarantine root when set, else the default.
        var outcome = await _executor.ExecuteAsync(
            app.DisplayName,
            plan,
            selection,
            options.QuarantineRoot ?? DefaultQuarantineRoot,
            QueryFor(app).Guids,
            ct).ConfigureAwait(false);

        return new DeepUninstallReport
        {
            Plan = plan,
            Result = BuildResult(app, plan, outcome, phases)
        };
    }

    private static UninstallResult BuildResult(
        InstalledApplication app,
        PurgePlan plan,
        PurgeOutcome outcome,
        List<UninstallPhase> phases)
    {
        // Official phases come first, followed by whatever phases the executor reports, preserving
        // execution order.
        var completed = phases.Concat(outcome.Phases).ToArray();
        // Scan errors count as failures, so an incomplete scan makes the result unsuccessful even
        // if every selected item was removed.
        var failures = outcome.Failures
            .Concat(plan.ScanErrors.Select(e => "Escaneo incompleto: " + e))
            .ToList();
        var success = !outcome.Aborted && failures.Count == 0;

        // IsPartial example: the official uninstall ran (phases.Count is 1) and then the purge
        // aborted, giving success false and IsPartial true. A failure with nothing removed and no
        // phases gives IsPartial false. ErrorMessage joins at most the first five failures.
        return Result(app, success, completed) with
        {
            RegistryKeysRemoved = outcome.RegistryKeysRemoved,
            DirectoriesRemoved = outcome.DirectoriesRemoved,
            FilesRemoved = outcome.FilesRemoved,
            ScheduledTasksRemoved = outcome.ScheduledTasksRemoved,
            ServicesRemoved = outcome.ServicesRemoved,
            Failures = failures,
            // The official uninstaller may already have removed the app even
            // when the traces cleanup aborted afterwards.
            IsPartial = !success && (outcome.RemovedAnything || phases.Count > 0),
            ErrorMessage = success ? null : string.Join(" | ", failures.Take(5)),
            RollbackFilePath = outcome.ManifestPath
        };
    }

    private static UninstallResult Result(InstalledApplication app, bool success, UninstallPhase[] phases)
        => new()
        {
            AppName = app.DisplayName,
            Success = success,
            CompletedPhases = phases
        };

    /// <summary>
    /// Early failures carry no Plan and no phases; the message is both ErrorMessage and the single
    /// entry in Failures.
    /// </summary>
    private static DeepUninstallReport Failed(InstalledApplication app, string message)
        => new()
        {
            Result = Result(app, false, Array.Empty<UninstallPhase>()) with
            {
                ErrorMessage = message,
                Failures = new[] { message }
            }
        };

    /// <summary>
    /// The parser receives FileExists so it can check the executable on disk; a null return means
    /// there was nothing to parse.
    /// </summary>
    private UninstallCommandParseResult? ResolveCommand(InstalledApplication app)
    {
        var raw = string.IsNullOrWhiteSpace(app.QuietUninstallString)
            ? app.UninstallString
            : app.QuietUninstallString;

        return string.IsNullOrWhiteSpace(raw)
            ? null
            : UninstallCommandParser.Parse(raw, _fileSystemAccessor.FileExists);
    }

    private async Task<string?> EnsureRestorePointAsync(InstalledApplication app, DeepUninstallOptions options, CancellationToken ct)
    {
        if (_safetyNetService == null)
        {
            // Without a service, the waiver flag alone decides: null lets the uninstall continue,
            // and a message aborts it.
            return options.AllowWithoutRestorePoint
                ? null
                : "No hay servicio de punto de restauración disponible; se aborta (use AllowWithoutRestorePoint para continuar bajo su responsabilidad).";
        }

        try
        {
            // Cancellation is not caught below, so it propagates out of UninstallAsync instead of
            // turning into an abort message.
            await _safetyNetService.CreateRestorePointAsync(
                RestorePointDescription(app.DisplayName),
                RestorePointType.Uninstall,
                ct);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning($"Restore point creation failed: {ex.Message}");
            return options.AllowWithoutRestorePoint
                ? null
                : "No se pudo crear el punto de restauración; se aborta antes de desinstalar: " + ex.Message;
        }
    }

    /// <summary>
    /// The restore point service accepts at most 100 characters of letters, digits, spaces and
    /// safe punctuation, so the app name is cut down to that instead of aborting the uninstall.
    /// </summary>
    private static string RestorePointDescription(string displayName)
    {
        // Every character outside letters, digits, space and the listed punctuation is removed,
        // e.g. "Foo™ Pro*" gives "Before uninstalling Foo Pro". The text is then cut to
        // RestorePointScripts.MaxDescriptionLength and trimmed, so a cut just after a space leaves
        // no trailing blank.
        var text = "Before uninstalling " + DescriptionUnsafeChars.Replace(displayName, string.Empty);
        return text[..Math.Min(text.Length, RestorePointScripts.MaxDescriptionLength)].Trim();
    }

    private static ResidualQuery QueryFor(InstalledApplication app)
    {
        var guids = new List<string>();
        // Trailing backslashes are trimmed before splitting, so ".\Uninstall\{GUID}\" still yields
        // "{GUID}"; a null RegistryKeyPath gives a null name and an empty list.
        var keyName = app.RegistryKeyPath?.TrimEnd('\\').Split('\\').LastOrDefault();
        if (keyName != null && GuidPattern.IsMatch(keyName))
        {
            guids.Add(keyName);
        }

        return new ResidualQuery(app.DisplayName, app.Publisher, app.InstallLocation, guids);
    }

    private async Task<PurgePlan> BuildPlanAsync(ResidualQuery query, CancellationToken ct)
    {
        // A scanner that yields nothing is indistinguishable from "clean"; keep
        // the failures so the caller can report them as a partial result.
        var errors = new List<string>();

        // The matcher and task scanner are built fresh for each plan, from the same query the
        // registry and file scans use.
        var matcher = new ResidualMatcher(query.AppName, query.Publisher, query.InstallLocation, query.Guids);
        var taskScanner = new TaskServiceScanner(_processRunner, _pathGuard);

        // The four scans run one after another. A thrown exception leaves its fallback value and
        // an error entry. Task and service scans can also report a non-thrown Error, which
        // ScanOutcomeAsync adds to the same list.
        var keys = await GuardedAsync("registro", errors,
            () => ScanRegistryAsync(query, ct), Array.Empty<string>());
        // The fallback FileSystemResiduals leaves TotalSizeBytes at its default, so the plan total
        // comes from the file scan alone.
        var fs = await GuardedAsync("archivos", errors,
            () => ScanFileSystemAsync(query, ct),
            new FileSystemResiduals { Directories = Array.Empty<string>(), Files = Array.Empty<string>() });
        var tasks = await GuardedAsync("tareas", errors,
            () => ScanOutcomeAsync(taskScanner.ScanTasksAsync(matcher, ct), errors), Array.Empty<string>());
        var services = await GuardedAsync("servicios", errors,
            () => ScanOutcomeAsync(taskScanner.ScanServicesAsync(matcher, query.InstallLocation, ct), errors), Array.Empty<string>());

        return new PurgePlan
        {
            AppName = query.AppName,
            RegistryKeys = keys,
            Directories = fs.Directories,
            Files = fs.Files,
            ScheduledTasks = tasks,
            Services = services,
            TotalSizeBytes = fs.TotalSizeBytes,
            ScanErrors = errors
        };
    }

    private static async Task<IReadOnlyList<string>> ScanOutcomeAsync(
        Task<ScanOutcome> scan,
        List<string> errors)
    {
        var outcome = await scan;
        if (outcome.Error != null)
        {
            errors.Add(outcome.Error);
        }

        return outcome.Items;
    }

    /// <summary>
    /// OperationCanceledException is excluded from the catch, so cancelling stops the whole plan
    /// instead of being logged as a scan error.
    /// </summary>
    private static async Task<T> GuardedAsync<T>(string what, List<string> errors,
        Func<Task<T>> scan, T fallback)
    {
        try
        {
            return await scan();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning($"Escaneo de {what} falló: {ex.Message}");
            errors.Add($"{what}: {ex.Message}");
            return fallback;
        }
    }

    /// <summary>
    /// A scanner implementing IRegistryResidualQueryScanner gets the whole query, including the
    /// install location; otherwise only name, publisher and GUIDs are passed.
    /// </summary>
    private Task<IReadOnlyList<string>> ScanRegistryAsync(ResidualQuery query, CancellationToken ct)
        => _registryResidualScanner is IRegistryResidualQueryScanner spec
            ? spec.ScanAsync(query, ct)
            : _registryResidualScanner.ScanResidualKeysAsync(query.AppName, query.Publisher, query.Guids, ct);

    /// <summary>
    /// Both branches pass null as the second-to-last argument, so no extra path input reaches the
    /// file-system scan.
    /// </summary>
    private Task<FileSystemResiduals> ScanFileSystemAsync(ResidualQuery query, CancellationToken ct)
        => _fileSystemResidualScanner is IFileSystemResidualQueryScanner spec
            ? spec.ScanAsync(query, null, ct)
            : _fileSystemResidualScanner.ScanResidualsAsync(query.AppName, query.Publisher, null, ct);
}
