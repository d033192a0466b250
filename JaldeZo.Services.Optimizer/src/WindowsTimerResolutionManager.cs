using System.Runtime.InteropServices;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Timer de alta resolución (0,5 ms) vía ntdll NtSetTimerResolution; la petición dura lo que
/// viva el proceso o hasta liberarla.
/// </summary>
public sealed class WindowsTimerResolutionManager : ITimerResolutionManager
{
    private const uint HighResolution100ns = 5000;

    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desiredResolution, bool setResolution, out uint currentResolution);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint minimumResolution, out uint maximumResolution, out uint currentResolution);

    /// <inheritdoc />
    public bool IsHighResolutionActive { get; private set; }

    /// <inheritdoc />
    public bool SetHighResolutionTimer(bool enable)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        if (NtSetTimerResolution(HighResolution100ns, enable, out _) != 0)
        {
            return false;
        }

        IsHighResolutionActive = enable;
        return true;
    }

    /// <inheritdoc />
    public uint? QueryCurrentResolution100ns() =>
        OperatingSystem.IsWindows() && NtQueryTimerResolution(out _, out _, out var current) == 0 ? current : null;
}
