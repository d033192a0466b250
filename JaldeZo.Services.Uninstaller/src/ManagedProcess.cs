/*
 * Wraps a directly started System.Diagnostics process behind ILaunchedProcess, so the launcher
 * waits on, kills and disposes it the same way whichever start path it took.
 */
using System.Diagnostics;

namespace JaldeZo.Services.Uninstaller;

/// <summary>The non-elevated mirror of <see cref="StartedProcess"/> (plain System.Diagnostics process).</summary>
internal sealed class ManagedProcess : ILaunchedProcess
{
    private readonly Process _process;

    private ManagedProcess(Process process) => _process = process;

    public static ManagedProcess Start(string fileName, string arguments)
    {
        var info = new ProcessStartInfo { FileName = fileName, Arguments = arguments, UseShellExecute = false };
        // Runs the uninstaller from its own folder; for a bare name the directory is empty, which
        // Process treats as the current directory.
        info.WorkingDirectory = Path.GetDirectoryName(fileName) ?? string.Empty;
        return new ManagedProcess(Process.Start(info)
            ?? throw new InvalidOperationException($"No se pudo iniciar el desinstalador: {fileName}"));
    }

    public int ExitCode => _process.ExitCode;

    public Task WaitForExitAsync(CancellationToken cancellationToken) =>
        _process.WaitForExitAsync(cancellationToken);

    public void Kill()
    {
        // Stops the whole tree, including children the uninstaller spawned; a process that has
        // already exited or cannot be reached only logs a warning.
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
                                    or NotSupportedException)
        {
            Trace.TraceWarning($"No se pudo terminar el desinstalador: {ex.Message}");
        }
    }

    public void Dispose() => _process.Dispose();
}
