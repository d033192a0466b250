// STAND-IN member of the LibreHardwareMonitorLib replacement (see Computer.cs).
namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Kind of a sensor reading. Temperature (4) and Level (10) keep the numbers the storage service
/// compares against.
/// </summary>
public enum SensorType
{
    Temperature = 4,
    Load,
    Fan,
    Voltage,
    Clock,
    Level = 10,
    Power,
}
