namespace JaldeZo.Core.Models;

/// <summary>
/// Lectura de sensor de temperatura del sistema.
/// </summary>
public record SensorReading(
    string SensorName,
    SensorType Type,
    float Value,
    float? MinValue,
    float? MaxValue,
    string Unit,
    string HardwareComponent,
    DateTime Timestamp);
