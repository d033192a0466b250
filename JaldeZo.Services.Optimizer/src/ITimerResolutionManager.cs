namespace JaldeZo.Services.Optimizer;

internal sealed record MemoryProcessEntry(int Pid, string Name);

public interface ITimerResolutionManager
{
    bool IsHighResolutionActive { get; }
    bool SetHighResolutionTimer(bool enable);

    /// <summary>
    /// Current OS timer interval (100 ns units), or null if unavailable.
    /// </summary>
    uint? QueryCurrentResolution100ns() => null;
}
