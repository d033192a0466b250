// STAND-IN member of the LibreHardwareMonitorLib replacement (see Computer.cs): no class implements it here.
namespace LibreHardwareMonitor.Hardware;

/// <summary>One sensor of a hardware unit; values are null when not read.</summary>
public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Min { get; }
    float? Max { get; }
}
