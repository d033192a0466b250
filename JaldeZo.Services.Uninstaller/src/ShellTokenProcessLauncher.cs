/*
 * Runs an uninstaller to completion and reports the run as a ProcessRunResult with no captured
 * output. RunAsync first refuses paths that are not absolute or do not exist. It then starts the
 * process under the shell user's token when elevated, or as a plain child process when not, and
 * waits under a timeout linked to the caller's token. Failures before the wait give exit code -2
 * with the error message. A timeout gives -1 with TimedOut set, and caller cancellation kills the
 * process and rethrows.
 */
using System.Diagnostics;
using System.Security.Principal;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Runs an uninstaller as the interactive shell user when JaldeZo is elevated.
/// Not running elevated, the process starts directly.
/// </summary>
public sealed class ShellTokenProcessLauncher : IUnelevatedProcessLauncher
{
    private const int RefusedExitCode = -2;
    private const int TimedOutExitCode = -1;

    private readonly Func<bool> _isElevated;

    /// <summary>
    /// The probe can be swapped, for example in tests; by default, elevated means the current
    /// Windows identity is in the Administrators role.
    /// </summary>
    public ShellTokenProcessLauncher(Func<bool>? isElevatedProbe = null)
    {
        _isElevated = isElevatedProbe ?? IsCurrentProcessElevated;
    }

    public async Task<ProcessRunResult> RunAsync(
        string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Started before validation, so refused runs still report a duration.
        var stopwatch = Stopwatch.StartNew();

        var rejection = ValidateTarget(fileName);
        if (rejection is not null) return Refused(rejection, stopwatch);

        ILaunchedProcess process;
        try
        {
            // Null arguments become empty, so both start paths receive a string.
            process = Launch(fileName, arguments ?? string.Empty);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or ShellTokenException
                                    or InvalidOperationException)
        {
            Trace.TraceWarning($"Lanzamiento sin privilegios rechazado: {ex.Message}");
            return Refused(ex.Message, stopwatch);
        }

        // The process is disposed after the wait, whether it returns, times out or throws.
        using (process)
            return await WaitAsync(process, timeout, stopwatch, cancellationToken).ConfigureAwait(false);
    }

    private ILaunchedProcess Launch(string fileName, string arguments)
    {
        // Non-Windows hosts throw here, and RunAsync turns that into a refused run rather than a
        // crash.
        if (!OperatingSystem.IsWindows())
            throw new ShellTokenException("El lanzamiento sin privilegios solo está disponible en Windows.");

        return _isElevated() ? ShellTokenNative.StartAsShellUser(fileName, arguments, Path.GetDirectoryName(fileName))
            : ManagedProcess.Start(fileName, arguments);
    }

    private static string? ValidateTarget(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) || !Path.IsPathFullyQualified(fileName))
            return $"El desinstalador debe indicarse con una ruta absoluta: '{fileName}'.";
        if (!File.Exists(fileName))
            return $"No existe el ejecutable de desinstalación: {fileName}";
        return null;
    }

    private static async Task<ProcessRunResult> WaitAsync(
        ILaunchedProcess process, TimeSpan timeout, Stopwatch stopwatch, CancellationToken ct)
    {
        // With linking, either the caller's token or the timeout cancels the wait; afterwards ct
        // alone tells which one fired.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);

        try
        {
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            return Result(process.ExitCode, string.Empty, stopwatch, timedOut: false);
        }
        catch (OperationCanceledException)
        {
            // The process is killed either way: caller cancellation rethrows, a timeout is
            // reported as such.
            process.Kill();
            // If the caller cancelled, this rethrows after the kill; otherwise only the timeout
            // fired.
            ct.ThrowIfCancellationRequested();
            return Result(TimedOutExitCode, "El desinstalador no terminó a tiempo.", stopwatch, timedOut: true);
        }
    }

    private static ProcessRunResult Refused(string error, Stopwatch stopwatch) =>
        Result(RefusedExitCode, error, stopwatch, timedOut: false);

    private static ProcessRunResult Result(int exitCode, string error, Stopwatch stopwatch, bool timedOut) =>
        new()
        {
            ExitCode = exitCode,
            StandardOutput = string.Empty,
            StandardError = error,
            Duration = stopwatch.Elapsed,
            TimedOut = timedOut
        };

    private static bool IsCurrentProcessElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
