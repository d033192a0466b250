// STAND-IN, not the real sensor library. The real LibreHardwareMonitorLib reads sensors through
// kernel device drivers and is not served by the package registries this build uses. This plain
// stand-in keeps JaldeZo's code compiling and running: it finds no hardware, and Open() reports
// that the sensor engine is unavailable, which JaldeZo already handles (no temperatures, and the
// CPU sensor notice gives the failure).
namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Stand-in for the sensor engine's entry point: the enabled groups are kept, but
/// <see cref="Open"/> reports the engine as unavailable and <see cref="Hardware"/> stays empty.
/// </summary>
public sealed class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    /// <summary>Hardware found: always empty in this stand-in.</summary>
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    /// <summary>Always fails: this build carries no sensor drivers.</summary>
    public void Open() =>
        throw new NotSupportedException(
            "Esta compilación usa un sustituto de LibreHardwareMonitorLib que no lee sensores (sin controladores de dispositivo).");

    public void Close()
    {
    }
}
