/*
 * Captures a snapshot of the processes in the caller's Windows session. CaptureAsync reads each
 * process's total CPU time, waits 400 ms and reads it again; a process is busy when it used more
 * than 5% of one CPU during that pause. It also reads all parent ids once and asks the injected
 * process and window services for path, start time and window state. The Process objects are
 * disposed when the capture ends, including on cancellation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ZeroMode;

public sealed class WindowsProcessSnapshotSource : IProcessSnapshotSource
{
    /// <summary>
    /// For example, 30 ms of CPU time during the 400 ms pause is 0.075, above 0.05, so busy; 20 ms
    /// is exactly 0.05 and not busy.
    /// </summary>
    private const double BusyCpuFraction = 0.05;
    private static readonly TimeSpan SamplePause = TimeSpan.FromMilliseconds(400);

    private readonly IProcessActions _processes;
    private readonly IWindowCloser _windows;

    public WindowsProcessSnapshotSource(IProcessActions processes, IWindowCloser windows)
    {
        _processes = processes ?? throw new ArgumentNullException(nameof(processes));
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
    }

    public async Task<IReadOnlyList<ProcessSnapshot>> CaptureAsync(System.Threading.CancellationToken cancellationToken)
    {
        var session = Process.GetCurrentProcess().SessionId;
        // Both CPU readings use this same array, so they refer to the same Process objects.
        var all = Process.GetProcesses();
        try
        {
            var before = SampleCpu(all);
            // Cancellation during the pause throws out of the delay, and the finally block still
            // disposes every process.
            await Task.Delay(SamplePause, cancellationToken).ConfigureAwait(false);
            var after = SampleCpu(all);
            var parents = ProcessParentReader.ReadAll();

            // Processes whose session cannot be read get -1 and are left out, as is process id 0.
            return all.Where(p => SafeSession(p) == session && p.Id != 0)
                .Select(p => Describe(p, before, after, parents))
                .ToList();
        }
        finally
        {
            foreach (var p in all)
            {
                p.Dispose();
            }
        }
    }

    private ProcessSnapshot Describe(
        Process p,
        Dictionary<int, TimeSpan> before,
        Dictionary<int, TimeSpan> after,
        IReadOnlyDictionary<int, int> parents)
    {
        var identity = _processes.TryGetIdentity(p.Id);
        // A process missing from either sample, for example one that exited or refused access,
        // counts as not busy.
        var busy = before.TryGetValue(p.Id, out var start)
                   && after.TryGetValue(p.Id, out var end)
                   && (end - start).TotalMilliseconds / SamplePause.TotalMilliseconds > BusyCpuFraction;

        // ProcessName lacks the extension, so .exe is appended. A failed identity lookup leaves an
        // empty path and DateTime.MinValue as the start time, and a process without a parent entry
        // gets 0.
        return new ProcessSnapshot(
            ProcessId: p.Id,
            Name: p.ProcessName + ".exe",
            ExecutablePath: identity?.ExecutablePath ?? string.Empty,
            StartTimeUtc: identity?.StartTimeUtc ?? DateTime.MinValue,
            MemoryBytes: SafeMemory(p),
            HasWindow: _windows.HasTopLevelWindow(p.Id),
            IsBusy: busy,
            ParentProcessId: parents.GetValueOrDefault(p.Id),
            VisibleWindow: _windows.HasVisibleWindow(p.Id));
    }

    /// <summary>
    /// A process that has exited or refuses access is skipped and has no entry.
    /// </summary>
    private static Dictionary<int, TimeSpan> SampleCpu(Process[] all)
    {
        var cpu = new Dictionary<int, TimeSpan>();
        foreach (var p in all)
        {
            try { cpu[p.Id] = p.TotalProcessorTime; }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
            {
            }
        }

        return cpu;
    }

    private static int SafeSession(Process p)
    {
        // -1 never equals a real session id, so such processes are filtered out.
        try { return p.SessionId; } catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { return -1; }
    }

    private static long SafeMemory(Process p)
    {
        // A process whose working set cannot be read reports 0 bytes.
        try { return p.WorkingSet64; } catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { return 0; }
    }
}
