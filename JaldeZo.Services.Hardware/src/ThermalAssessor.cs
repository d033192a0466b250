using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Valora una temperatura frente al límite seguro de su componente: el umbral crítico o de aviso
/// que el propio dispositivo publica y, si no publica ninguno, 70 °C para discos y 90 °C para el
/// resto. Puro.
/// </summary>
public static class ThermalAssessor
{
    public const float DefaultMaxSafeCelsius = 90f;
    public const float DiskMaxSafeCelsius = 70f;

    public static ThermalAssessment Assess(string sensorName, float value, float? warning, float? critical, bool hasDiskThresholds)
    {
        ArgumentNullException.ThrowIfNull(sensorName);
        var maxSafe = critical ?? warning ?? (hasDiskThresholds ? DiskMaxSafeCelsius : DefaultMaxSafeCelsius);
        // A published warning threshold marks "hot" by itself; otherwise 90 % of the safe limit does.
        var hotFrom = warning ?? 0.9f * maxSafe;
        var status = value >= maxSafe ? ThermalStatus.Critical
            : value >= hotFrom ? ThermalStatus.Hot
            : value >= 0.75f * maxSafe ? ThermalStatus.Warm
            : value >= 0.45f * maxSafe ? ThermalStatus.Normal
            : ThermalStatus.Cool;
        return new ThermalAssessment(sensorName, value, maxSafe, status, Recommendation(status));
    }

    private static string Recommendation(ThermalStatus status) => status switch
    {
        ThermalStatus.Critical => "Temperatura crítica: cierra la carga pesada y revisa la refrigeración y el polvo cuanto antes.",
        ThermalStatus.Hot => "Temperatura alta: mejora el flujo de aire o reduce la carga.",
        ThermalStatus.Warm => "Temperatura de carga: normal mientras trabaja, vigila si se mantiene.",
        _ => "Temperatura correcta.",
    };
}
