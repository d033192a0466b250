// STAND-IN member of the LibreHardwareMonitorLib replacement (see Computer.cs).
namespace LibreHardwareMonitor.Hardware;

/// <summary>Kind of a hardware unit: the groups <see cref="Computer"/> can enable.</summary>
public enum HardwareType
{
    Motherboard,
    Cpu,
    Memory,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage,
}
