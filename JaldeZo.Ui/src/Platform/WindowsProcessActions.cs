using System.ComponentModel;
using System.Diagnostics;

namespace JaldeZo.Ui.Platform;

/// <summary><see cref="IProcessActions"/> sobre <see cref="Process"/> y explorer.exe.</summary>
public sealed class WindowsProcessActions : IProcessActions
{
    public ProcessIdentity? TryGetIdentity(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return TryReadIdentity(process);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    public ProcessKillOutcome KillIfUnchanged(ProcessIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        Process process;
        try
        {
            process = Process.GetProcessById(identity.ProcessId);
        }
        catch (ArgumentException)
        {
            return ProcessKillOutcome.NotRunning;
        }

        using (process)
        {
            // Read from the process already opened, not by looking the PID up a second time.
            var current = TryReadIdentity(process);
            if (current is null)
            {
                return ProcessKillOutcome.Unverifiable;
            }

            if (!identity.Matches(current))
            {
                return ProcessKillOutcome.IdentityChanged;
            }

            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
                // It exited between the check and the kill.
                return ProcessKillOutcome.NotRunning;
            }

            return ProcessKillOutcome.Killed;
        }
    }

    public void OpenFolder(string path) => Explorer($"\"{path}\"");

    public void StartShell(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();

    public void RevealInExplorer(string path) => Explorer($"/select,\"{path}\"");

    private static void Explorer(string arguments) =>
        Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true })?.Dispose();

    private static ProcessIdentity? TryReadIdentity(Process process)
    {
        try
        {
            return new ProcessIdentity(process.Id, process.StartTime.ToUniversalTime(), TryGetPath(process));
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    private static string? TryGetPath(Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }
}
