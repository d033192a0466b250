namespace JaldeZo.Core.Measurements;


/// <summary>
/// Clasificación TERMINOLÓGICA de los sensores de LibreHardwareMonitor — PURO
/// (sin dependencia de la librería, testeable sin hardware): separa el nombre
/// del hardware y el del sensor, y reconoce si un sensor de temperatura es un
/// umbral de alarma, un sensor secundario (hot spot, junction, VRM/VRAM) o la
/// temperatura principal de un disco.
/// </summary>
public static class SensorNameClassifier
{
    /// <summary>
    /// Surrounding spaces are part of the separator, so a hyphen inside a name such as "Core-1"
    /// does not split it.
    /// </summary>
    private const string HardwareSeparator = " - ";

    // Umbrales de alarma y configuración que LHM devuelve como
    // SensorType.Temperature (Warning, Critical, Limit, Threshold, Tjmax,
    // Distance to Tjmax): jamás son temperatura actual.
    private static readonly string[] ThresholdTokens =
        ["warning", "critical", "limit", "threshold", "tjmax", "tj max", "distance"];

    // Zonas secundarias que NO representan la temperatura principal del chip:
    // hot spot / junction y los sensores de VRM y VRAM.
    private static readonly string[] SecondaryTokens =
        ["hot spot", "hotspot", "junction", "vrm", "vram"];

    /// <summary>
    /// Separa <paramref name="sensorName"/> en (hardware, sensor) usando la
    /// convención de LHM: <c>"{Hardware.Name} - {label}"</c>, cortando por el
    /// último <c>" - "</c>. Si el nombre no contiene <c>" - "</c>, devuelve
    /// <c>(hardware ?? "", sensorName)</c>; nunca lanza por ello.
    /// </summary>
    public static (string Hardware, string Sensor) Split(string sensorName, string? hardware)
    {
        ArgumentNullException.ThrowIfNull(sensorName);

        // The last separator is used, so a hardware name that itself contains " - " stays whole in
        // the hardware part.
        var separatorIndex = sensorName.LastIndexOf(HardwareSeparator, StringComparison.Ordinal);
        if (separatorIndex >= 0)
            return (
                sensorName[..separatorIndex],
                sensorName[(separatorIndex + HardwareSeparator.Length)..]);

        // Without a separator the whole string is the sensor label and the hardware is taken from
        // the argument, empty if null.
        return (hardware ?? string.Empty, sensorName);
    }

    /// <summary>True si el padre del sensor es un UMBRAL de alarma (aviso/límite/red de
    /// seguridad) que LHM devuelve como lectura de temperatura: no es una medición.</summary>
    public static bool IsThresholdPart(string part)
    {
        // Blank input is never treated as a threshold. Matching is substring-based, so any label
        // containing "limit" or "distance" counts, including "Distance to Tjmax".
        if (string.IsNullOrWhiteSpace(part)) return false;
        return ThresholdTokens.Any(t => part.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True si el sensor es una zona secundaria (hot spot, junction, VRM/VRAM)
    /// que NO representa el calor principal del chip: se descarta del agregado.</summary>
    public static bool IsSecondaryTemperaturePart(string part)
    {
        // Substring matching means labels such as "GPU Hot Spot" or "VRAM Junction" both match;
        // blank labels never count as secondary.
        if (string.IsNullOrWhiteSpace(part)) return false;
        return SecondaryTokens.Any(t => part.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True si el padre del sensor es un UMBRAL DE AVISO del fabricante
    /// (contiene «warning»).</summary>
    public static bool IsWarningThreshold(string part)
    {
        // This is narrower than IsThresholdPart: only "warning" counts, so a "Limit" label is a
        // threshold but not a warning.
        if (string.IsNullOrWhiteSpace(part)) return false;
        return part.Contains("warning", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True si el padre del sensor es un UMBRAL CRÍTICO del fabricante
    /// (contiene «critical»).</summary>
    public static bool IsCriticalThreshold(string part)
    {
        // A label holding both "warning" and "critical" returns true both here and in
        // IsWarningThreshold; callers decide precedence.
        if (string.IsNullOrWhiteSpace(part)) return false;
        return part.Contains("critical", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True si el padre del sensor es la temperatura PRINCIPAL de un disco:
    /// contiene «Composite» o es exactamente «Temperature».</summary>
    public static bool IsPrimaryDiskPart(string part)
    {
        // "Temperature" must match exactly after trimming, so "Temperature #2" is not primary and
        // is left to IsNumberedTemperaturePart.
        if (string.IsNullOrWhiteSpace(part)) return false;
        return part.Contains("composite", StringComparison.OrdinalIgnoreCase)
               || string.Equals(part.Trim(), "temperature", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True si el padre es un termistor enumerado (Temperature #N).</summary>
    public static bool IsNumberedTemperaturePart(string part) =>
        !string.IsNullOrWhiteSpace(part)
        && part.Trim().StartsWith("temperature #", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Diagnóstico del driver de sensores (PawnIO / LibreHardwareMonitor).
/// Puro: toma el estado observado del equipo y devuelve un mensaje accionable.
/// NUNCA se ofrece una descarga como vía principal: los consejos son ejecutar
/// como administrador, comprobar PawnIO (ser opcional, no instalarlo) y revisar
/// la Integridad de memoria.
/// </summary>
public static class SensorDriverAdvisor
{
    public static SensorDriverDiagnosis Evaluate(SensorEnvironment env)
    {
        // Every nullable flag is tested against false explicitly, so a null "not checked" value
        // never adds a blocker.
        ArgumentNullException.ThrowIfNull(env);

        var blockers = new List<string>();

        if (env.IsElevated == false)
            blockers.Add(
                "La aplicación no se ejecuta como administrador; sin permisos elevados Windows no deja leer la temperatura del procesador. Ciérrala y ábrela con «Ejecutar como administrador».");

        if (env.PawnIoInstalled == false)
            blockers.Add(
                "No está instalado el controlador PawnIO que LibreHardwareMonitor 0.9 usa para leer los sensores del procesador (Intel/AMD). Es opcional y lo instalas tú; JaldeZo no lo instala. Después reinicia la aplicación como administrador.");

        if (env.MonitorUnavailable)
        {
            // A blank failure text is left out so the message does not end in an empty "Detalle:".
            var detail = string.IsNullOrWhiteSpace(env.MonitorFailure)
                ? string.Empty
                : " Detalle: " + env.MonitorFailure;
            blockers.Add("Windows bloqueó el controlador de sensores (o no pudo iniciarlo)." + detail);
        }

        // Memory integrity is only named as a cause when the monitor failed or PawnIO is missing;
        // being enabled alone adds nothing.
        if (env.MemoryIntegrityEnabled == true && (env.MonitorUnavailable || env.PawnIoInstalled == false))
            blockers.Add(
                "La Integridad de memoria (HVCI) está activada y suele bloquear estos controladores; revisa Seguridad de Windows > Aislamiento del núcleo.");

        // With no blockers the result still reports a problem, since this is reached when the CPU
        // published no temperature; it lists each flag, including "no comprobado" for nulls.
        if (blockers.Count == 0)
        {
            return new SensorDriverDiagnosis(
                HasProblem: true,
                Message:
                    "El procesador no publicó ningún sensor de temperatura aunque el controlador parece disponible (modelo no reconocido por LibreHardwareMonitor o lectura denegada por la BIOS). " +
                    $"Comprobado: administrador={Fmt(env.IsElevated)}, PawnIO={Fmt(env.PawnIoInstalled)}, Integridad de memoria={Fmt(env.MemoryIntegrityEnabled)}.");
        }

        // Blockers are joined in a fixed order: elevation, PawnIO, monitor failure, then memory
        // integrity.
        return new SensorDriverDiagnosis(
            HasProblem: true,
            Message: string.Join(" ", blockers),
            PawnIoMissing: env.PawnIoInstalled == false,
            NotElevated: env.IsElevated == false);
    }

    private static string Fmt(bool? v) => v switch
    {
        true => "sí",
        false => "no",
        _ => "no comprobado",
    };
}

/// <summary>Resultado de comprobar el driver de sensores.</summary>
public sealed record SensorDriverDiagnosis(bool HasProblem, string Message, bool PawnIoMissing = false, bool NotElevated = false)
{
    /// <summary>Sin problema y sin mensaje: el caso normal.</summary>
    public static SensorDriverDiagnosis None { get; } = new(false, string.Empty);
}

/// <summary>Estado observado del equipo al comprobar los sensores. Cada campo nullable es "no comprobado".</summary>
public sealed record SensorEnvironment(
    bool? IsElevated,
    bool? PawnIoInstalled,
    bool? MemoryIntegrityEnabled,
    bool MonitorUnavailable,
    string MonitorFailure);

/// <summary>
/// Atribución de una medida cuando hay varias fuentes: el resultado
/// ELEGIDO y, si dos fuentes difieren más de lo admisible, la discrepancia
/// registrada bajo la métrica.
/// </summary>
public sealed record SourceComparison(
    MeasurementResult<double> Chosen,
    string? Discrepancy);

/// <summary>Una muestra de un sensor con el % de uso PROPIO que ese sensor reporta en el mismo latido (verificación cruzada).</summary>
public sealed record SensorSample(double Value, double? LoadPercent);
