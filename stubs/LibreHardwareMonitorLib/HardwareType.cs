// STAND-IN member of the LibreHardwareMonitorLib replacement (see Computer.cs).
namespace LibreHardwareMonitor.Hardware;

/// <summary>Kind of a hardware unit: only the kinds JaldeZo names.</summary>
public enum HardwareType
{
    Cpu,
    Storage,
}
