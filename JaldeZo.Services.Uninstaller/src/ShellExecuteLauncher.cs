using System.Diagnostics;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Opens a target (a file or a protocol URI such as <c>steam://</c>) through the Windows shell,
/// so its registered handler starts it.
/// </summary>
public sealed class ShellExecuteLauncher : IShellLauncher
{
    /// <inheritdoc />
    public Task LaunchAsync(string target, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        cancellationToken.ThrowIfCancellationRequested();

        // The shell may hand the target to an already running handler, so no process is kept.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }
}
