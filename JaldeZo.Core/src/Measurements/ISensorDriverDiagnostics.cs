namespace JaldeZo.Core.Measurements;

/// <summary>
/// Diagnoses whether CPU sensor readings are available and why not.
/// </summary>
public interface ISensorDriverDiagnostics
{
    /// <summary>
    /// Reports whether CPU sensors can be read and, if not, why.
    /// </summary>
    SensorDriverDiagnosis DiagnoseCpuSensors();
}
