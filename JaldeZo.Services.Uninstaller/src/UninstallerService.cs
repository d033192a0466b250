/*
 * Puts app discovery, command running and deep purge behind IUninstallerService. Enumeration
 * fetches the whole discovered list off the calling thread, then yields it item by item. A
 * standard uninstall must pass three guards (not a system component, a registered command, a
 * command the parser accepts) before OfficialUninstaller runs it with a ten-minute limit; each
 * guard failure returns a result with exit code -1 instead of throwing. A deep purge is gated by a
 * license check and copies the deep uninstaller's result field by field, and the two Uninstall*
 * methods forward to the Execute* methods unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// High-level service facade wrapping discovery, process execution, and deep purge workflows.
/// Implements <see cref="IUninstallerService"/> with both native and legacy compatibility methods.
/// </summary>
public sealed class UninstallerService : IUninstallerService
{
    /// <summary>
    /// Upper bound handed to OfficialUninstaller for each standard uninstall run.
    /// </summary>
    private static readonly TimeSpan StandardTimeout = TimeSpan.FromMinutes(10);

    private readonly IAppDiscoveryEngine _appDiscoveryEngine;
    private readonly IProcessRunner _processRunner;
    private readonly IAppLicenseService _licenseService;
    private readonly IDeepUninstallerService _deepUninstallerService;
    /// <summary>
    /// May be null; size calculation and the file-exists check then use System.IO directly.
    /// </summary>
    private readonly IFileSystemAccessor? _fileSystemAccessor;
    /// <summary>
    /// Built once in the constructor and shared by every standard uninstall.
    /// </summary>
    private readonly OfficialUninstaller _official;

    public UninstallerService(
        IAppDiscoveryEngine appDiscoveryEngine,
        IProcessRunner processRunner,
        IAppLicenseService licenseService,
        IDeepUninstallerService deepUninstallerService,
        IFileSystemAccessor? fileSystemAccessor = null,
        IRegistryAccessor? registryAccessor = null,
        SteamUninstallWaiter? steamWaiter = null)
    {
        _appDiscoveryEngine = appDiscoveryEngine ?? throw new ArgumentNullException(nameof(appDiscoveryEngine));
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _deepUninstallerService = deepUninstallerService ?? throw new ArgumentNullException(nameof(deepUninstallerService));
        _fileSystemAccessor = fileSystemAccessor;
        // OfficialUninstaller always gets a file-system accessor, a new FileSystemAccessor when
        // none was injected, while _fileSystemAccessor itself stays null; the registry accessor
        // and steamWaiter are passed on as given, possibly null.
        _official = new OfficialUninstaller(processRunner, fileSystemAccessor ?? new FileSystemAccessor(), registryAccessor, steamWaiter);
    }

    public async IAsyncEnumerable<InstalledApp> EnumerateAppsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Discovery runs on the thread pool and finishes completely before the first item is
        // yielded, so cancellation during discovery surfaces from this await rather than between
        // items.
        IReadOnlyList<InstalledApplication> native = await Task.Run(
            async () => await _appDiscoveryEngine.DiscoverApplicationsAsync(cancellationToken),
            cancellationToken).ConfigureAwait(false);

        foreach (InstalledApplication app in native)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Items that already are InstalledApp are yielded as they are; any others are wrapped
            // through the InstalledApp constructor.
            yield return app as InstalledApp ?? new InstalledApp(app);
        }
    }

    public Task<long> CalculateDirectorySizeBytesAsync(string directoryPath, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace paths report zero without starting a task.
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return Task.FromResult(0L);
        }

        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // When an accessor is injected its answer is final; after an IO or access error it
            // returns 0 and the System.IO path below is not tried.
            if (_fileSystemAccessor is not null)
            {
                try
                {
                    return _fileSystemAccessor.GetDirectorySize(directoryPath);
                }
                // Size calculation must not crash on a bad app, but real programming errors
                // should still surface.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    System.Diagnostics.Trace.TraceWarning("Directory size failed for " + directoryPath + ": " + ex.Message);
                    return 0L;
                }
            }

            try
            {
                // A missing directory falls through to the final return of 0, the same result an
                // error gives.
                if (Directory.Exists(directoryPath))
                {
                    DirectoryInfo info = new(directoryPath);
                    long size = 0L;
                    // Inaccessible entries are skipped instead of throwing, so a partly readable
                    // tree reports only readable files: two files of 100 and 250 bytes beside a
                    // locked subfolder give 350.
                    foreach (FileInfo file in info.EnumerateFiles("*", new EnumerationOptions
                    {
                        IgnoreInaccessible = true,
                        RecurseSubdirectories = true
                    }))
                    {
                        size += file.Length;
                    }

                    return size;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are swallowed here; any other exception faults the
                // returned task.
                System.Diagnostics.Trace.TraceWarning("Directory size failed for " + directoryPath + ": " + ex.Message);
            }

            return 0L;
        }, cancellationToken);
    }

    public async Task<UninstallExecutionResult> ExecuteStandardUninstallAsync(
        InstalledApp app,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(app);

        // System components are refused before any uninstall command is looked up.
        if (app.IsSystemComponent)
        {
            return new UninstallExecutionResult
            {
                AppName = app.DisplayName,
                Success = false,
                ExitCode = -1,
                ErrorMessage = "Cannot uninstall system component '" + app.DisplayName + "'."
            };
        }

        // The quiet command wins whenever it has non-whitespace text; UninstallString is used only
        // when it does not.
        string command = !string.IsNullOrWhiteSpace(app.QuietUninstallString) ? app.QuietUninstallString : app.UninstallString;
        if (string.IsNullOrWhiteSpace(command))
        {
            return new UninstallExecutionResult
            {
                AppName = app.DisplayName,
                Success = false,
                ExitCode = -1,
                ErrorMessage = "No uninstaller command registered for '" + app.DisplayName + "'."
            };
        }

        // The parser checks file existence through the same source as size calculation: the
        // injected accessor if present, otherwise File.Exists.
        Func<string, bool> fileExists = _fileSystemAccessor is not null
            ? p => _fileSystemAccessor.FileExists(p)
            : File.Exists;
        UninstallCommandParseResult parsed = UninstallCommandParser.Parse(command, fileExists);
        // A rejected command returns the parser's Error text with exit code -1, and nothing is
        // launched.
        if (!parsed.IsValid)
        {
            return new UninstallExecutionResult
            {
                AppName = app.DisplayName,
                Success = false,
                ExitCode = -1,
                ErrorMessage = parsed.Error
            };
        }

        // Command is read with the null-forgiving operator once IsValid is true; elevation is
        // always requested here and no progress reporter is passed.
        OfficialUninstallResult result = await _official
            .RunAsync(app, parsed.Command!, StandardTimeout, requiresElevation: true, progress: null, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // ErrorMessage is cleared on success even if the official result carried a message.
        return new UninstallExecutionResult
        {
            AppName = app.DisplayName,
            Success = result.Succeeded,
            ExitCode = result.ExitCode,
            ErrorMessage = result.Succeeded ? null : result.Message
        };
    }

    public async Task<DeepPurgeResult> ExecuteDeepPurgeAsync(InstalledApp app, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(app);

        // The license check comes first; a locked feature throws InvalidOperationException instead
        // of returning a failed result, and the deep uninstaller is never called.
        if (!await _licenseService.IsFeatureUnlockedAsync(ProFeature.DeepUninstaller, cancellationToken))
        {
            throw new InvalidOperationException("La desinstalación profunda con erradicación residual requiere activación de licencia PRO.");
        }

        UninstallResult nativeResult = await _deepUninstallerService.DeepUninstallAsync(app, cancellationToken);

        // RequiresPro is always false because reaching this point means the feature was unlocked;
        // every other field is copied from the deep uninstaller's result.
        return new DeepPurgeResult
        {
            AppName = nativeResult.AppName,
            Success = nativeResult.Success,
            RequiresPro = false,
            RegistryKeysRemoved = nativeResult.RegistryKeysRemoved,
            FilesRemoved = nativeResult.FilesRemoved,
            DirectoriesRemoved = nativeResult.DirectoriesRemoved,
            ScheduledTasksRemoved = nativeResult.ScheduledTasksRemoved,
            ServicesRemoved = nativeResult.ServicesRemoved,
            ErrorMessage = nativeResult.ErrorMessage,
            RollbackFilePath = nativeResult.RollbackFilePath,
            CompletedPhases = nativeResult.CompletedPhases
        };
    }

    /// <summary>
    /// Alias that forwards directly to ExecuteStandardUninstallAsync with the same arguments.
    /// </summary>
    public Task<UninstallExecutionResult> UninstallStandardAsync(InstalledApp app, CancellationToken cancellationToken = default) => ExecuteStandardUninstallAsync(app, cancellationToken);

    /// <summary>
    /// Alias that forwards directly to ExecuteDeepPurgeAsync, including its license check and
    /// exception.
    /// </summary>
    public Task<DeepPurgeResult> UninstallDeepWithPurgeAsync(InstalledApp app, CancellationToken cancellationToken = default) => ExecuteDeepPurgeAsync(app, cancellationToken);
}
