namespace JaldeZo.Core.Models
{
    /// <summary>
    /// Represents a point-in-time snapshot of a running process's statistics.
    /// </summary>
    /// <param name="ProcessId">The unique process identifier (PID).</param>
    /// <param name="ProcessName">The short name of the process executable.</param>
    /// <param name="CpuPercent">The normalized percentage of total CPU consumption (0.0 to 100.0).</param>
    /// <param name="WorkingSetBytes">The physical memory working set consumption in bytes.</param>
    public record ProcessCpuSnapshot(int ProcessId, string ProcessName, double CpuPercent, long WorkingSetBytes = 0);
}
