namespace JaldeZo.Services.Storage;

/// <summary>
/// Lectura de un sensor LibreHardwareMonitor ya extraída (tipo/nombre/valor): abstrae
/// <c>LibreHardwareMonitor.Hardware.ISensor</c> para poder probar la selección de métricas de
/// la unidad sin el hardware. El <c>SensorType</c> numérico es el de LHM
/// (Temperature = 4, Level = 10).
/// </summary>
internal readonly record struct LhmSensorReading(int SensorType, string Name, float? Value);
