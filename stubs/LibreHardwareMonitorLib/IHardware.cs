// STAND-IN member of the LibreHardwareMonitorLib replacement (see Computer.cs): no class implements it here.
namespace LibreHardwareMonitor.Hardware;

/// <summary>One hardware unit and its sensors.</summary>
public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }

    /// <summary>Refreshes the sensor values.</summary>
    void Update();
}
