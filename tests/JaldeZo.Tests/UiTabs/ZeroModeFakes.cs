/*
 * Plays every platform role Zero Mode needs with one object over a mutable process list. Closing
 * and killing remove entries from that list, and the clock moves only when the code under test
 * waits, so timeouts pass at once. Saved settings and launched paths are kept for the tests to
 * inspect. Classifier and Session wire the real Zero Mode parts onto this object with fixed folder
 * roots and pid 42.
 */
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.ZeroMode;

namespace JaldeZo.Tests.UiTabs;

/// <summary>In-memory stand-ins for Windows (processes, windows, clock, settings, launcher) used by the Zero Mode tests.</summary>
internal sealed class ZeroModeFakes : IProcessSnapshotSource, IProcessActions, IWindowCloser, IZeroModeClock, IZeroModeSettingsStore, IGameProcessDetector, IProgramLauncher
{
    /// <summary>
    /// Every snapshot gets this fixed start time, which also seeds the clock.
    /// </summary>
    public static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public List<ProcessSnapshot> Running { get; } = new();
    /// <summary>
    /// Pids listed here survive a close request, which makes them candidates for forcing.
    /// </summary>
    public HashSet<int> IgnoreClose { get; } = new();
    public List<string> Launched { get; } = new();
    public ZeroModeSettings Settings { get; set; } = ZeroModeSettings.Empty;
    public DateTime UtcNow { get; private set; } = Start;

    public ProcessSnapshot Add(int pid, string name, string? path, int parent = 0)
    {
        // A process gets a window only when it has a path, so a null path yields a hidden process.
        // Memory is 1 << 20 = 1,048,576 bytes.
        var p = new ProcessSnapshot(pid, name, path, Start, 1 << 20, HasWindow: path is not null, ParentProcessId: parent);
        Running.Add(p);
        return p;
    }

    public Task<IReadOnlyList<ProcessSnapshot>> CaptureAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ProcessSnapshot>>(Running.ToList());

    /// <summary>
    /// Returns null once the pid is no longer running.
    /// </summary>
    public ProcessIdentity? TryGetIdentity(int processId) =>
        Running.FirstOrDefault(p => p.ProcessId == processId) is { } p ? new ProcessIdentity(p.ProcessId, p.StartTimeUtc, p.ExecutablePath) : null;

    /// <summary>
    /// Matches by pid alone, so the identity's start time and path never block a kill here.
    /// </summary>
    public ProcessKillOutcome KillIfUnchanged(ProcessIdentity identity) =>
        Running.RemoveAll(p => p.ProcessId == identity.ProcessId) > 0 ? ProcessKillOutcome.Killed : ProcessKillOutcome.NotRunning;

    public WindowCloseRequest RequestClose(int processId)
    {
        // Ignored pids stay running, but the same request values are returned either way.
        if (!IgnoreClose.Contains(processId))
            Running.RemoveAll(p => p.ProcessId == processId);
        return new WindowCloseRequest(1, 1, false);
    }

    public bool HasTopLevelWindow(int processId) => true;

    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // Advances the fake clock instead of waiting, so the closer's grace periods elapse
        // instantly.
        UtcNow += delay;
        return Task.CompletedTask;
    }

    public ZeroModeSettings Load() => Settings;

    public bool TrySave(ZeroModeSettings settings, out string error)
    {
        Settings = settings;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Only game.exe, in any case, counts as a game.
    /// </summary>
    public bool IsGameProcess(string processName) => processName.Equals("game.exe", StringComparison.OrdinalIgnoreCase);

    public bool TryLaunch(string path, out string error)
    {
        // Records the path and always succeeds.
        Launched.Add(path);
        error = string.Empty;
        return true;
    }

    public void OpenFolder(string path) { }

    public void StartShell(string target) { }

    public void RevealInExplorer(string path) { }

    /// <summary>
    /// Pid 42 is the one the tests give jaldezo.exe, with Windows, Program Files and Defender
    /// roots.
    /// </summary>
    public ProcessClassifier Classifier() =>
        new(this, new ProcessClassifierContext(42, "/Windows", ["/Program Files"], ["/Defender"]));

    /// <summary>
    /// The forcer gets its own identical context, and the reopen profile accepts every path.
    /// </summary>
    public ZeroModeSession Session() => new(
        this, Classifier(), new ZeroModeCloser(this, this, this),
        new ZeroModeForcer(this, new ProcessClassifierContext(42, "/Windows", ["/Program Files"], ["/Defender"])),
        this, new ReopenProfile(this, _ => true, this, "/Windows"));
}
