// STAND-IN member of the LibreHardwareMonitorLib replacement (see Computer.cs).
namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Kind of a sensor reading: only the kinds JaldeZo maps. Temperature keeps the number (4) the
/// storage service compares against.
/// </summary>
public enum SensorType
{
    Temperature = 4,
    Load,
    Fan,
    Voltage,
    Clock,
    Power,
}
