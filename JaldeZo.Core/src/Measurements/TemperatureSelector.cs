using System;
using System.Collections.Generic;
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Measurements;

/// <summary>
/// Elige una temperatura concreta entre las lecturas de LibreHardwareMonitor y
/// <b>explica</b> en cada caso qué sensor ha producido el valor.
///
/// <para>El resultado lleva su procedencia. Así el texto de estado puede decir
/// «Solo hay Tctl» en lugar de dar el número por bueno.</para>
/// </summary>
public static class TemperatureSelector
{
    /// <summary>
    /// Every result carries this source name, so the status text can say where the number came
    /// from.
    /// </summary>
    private const string Source = "LibreHardwareMonitor";

    /// <summary>
    /// Returns 0 to reject a sensor outright. Otherwise lower is better, so the loop keeps the
    /// smallest rank it sees.
    /// </summary>
    private delegate int Ranker(string hardware, string sensor);

    public static MeasurementResult<double> SelectCpu(
        IEnumerable<SensorReading> readings,
        DateTimeOffset now,
        TimeSpan maxAge)
    {
        return Select(readings, now, maxAge, CpuRank, "procesador",
            "No hay lectura de temperatura del procesador. Ejecuta la aplicación como administrador para habilitar el controlador de sensores.");
    }

    public static MeasurementResult<double> SelectGpu(
        IEnumerable<SensorReading> readings,
        DateTimeOffset now,
        TimeSpan maxAge)
    {
        var main = Select(readings, now, maxAge, GpuRank, "gráfica", "No hay lectura de temperatura del núcleo de la gráfica.");
        // Only a missing core reading goes on to the hot spot check. Ok, Suspect and stale results
        // are returned as they are.
        if (main.Status != MeasurementStatus.NotAvailable) return main;

        // «Punto caliente» y temperatura de la memoria son magnitudes distintas, no
        // un sustituto del núcleo: si el driver solo ofrece esas, se dice así.
        return HasOnlyHotSpot(readings)
            ? MeasurementResult<double>.NotAvailable(
                "°C", Source,
                "Solo hay temperatura del punto caliente o de la memoria; no se mezcla con la del núcleo.",
                now)
            : main;
    }

    private static MeasurementResult<double> Select(
        IEnumerable<SensorReading> readings,
        DateTimeOffset now,
        TimeSpan maxAge,
        Ranker rank,
        string what,
        string missing)
    {
        ArgumentNullException.ThrowIfNull(readings);
        SensorReading? best = null;
        var bestRank = int.MaxValue;
        // Set when an acceptable sensor gave 0, NaN or infinity. The "no valid value" message then
        // replaces the generic missing text.
        var soloCeros = false;

        foreach (var r in readings)
        {
            if (r.Type != SensorType.Temperature) continue;

            // La clasificación se hace con el nombre del sensor separado del nombre
            // del componente de hardware.
            var (hw, part) = Split(r.SensorName, r.HardwareComponent);
            // Threshold entries such as limits are skipped before ranking, so a fixed limit never
            // competes with a live reading.
            if (SensorNameClassifier.IsThresholdPart(part)) continue;

            var sensorRank = rank(hw, part);
            // The value check comes after ranking. As a result, only sensors that would have
            // qualified can set the zeros flag.
            if (sensorRank == 0) continue;
            // Una temperatura cero o no finita no es una lectura válida.
            if (r.Value <= 0 || float.IsNaN(r.Value) || float.IsInfinity(r.Value)) { soloCeros = true; continue; }

            // Ties keep the first reading seen, because only a strictly lower rank replaces the
            // current best.
            if (sensorRank >= bestRank) continue;
            best = r;
            bestRank = sensorRank;
        }

        if (best is null)
        {
            var why = soloCeros
              ? $"El sensor de temperatura del {what} devolvió 0 o un valor no válido."
              : missing;
            return MeasurementResult<double>.NotAvailable("°C", Source, why, now);
        }
        return Finish(best, bestRank, now, maxAge);
    }

    private static MeasurementResult<double> Finish(SensorReading r, int rank, DateTimeOffset now, TimeSpan maxAge)
    {
        // Ranks 1 to 3 (package, Tdie, core max) are High confidence. Anything else starts at
        // Medium.
        var confidence = rank <= 3 ? MeasurementConfidence.High : MeasurementConfidence.Medium;
        var sensed = ToUtcOffset(r.Timestamp);
        // The self check runs first, and the Tctl adjustment below applies only if it left the
        // status Ok. A reading it already flagged keeps its own reason.
        var v = SensorSelfCheck.Temperature(r.Value, Source, sensed, confidence, maxCelsius: SensorSelfCheck.MaxCpuGpuCelsius);

        var sensor = Split(r.SensorName, r.HardwareComponent).Part;

        // A name with both Tctl and Tdie stays Ok at Medium. Tctl alone is downgraded to Suspect
        // and Low, because it can include an offset.
        if (v.Status == MeasurementStatus.Ok && sensor.Contains("tctl", StringComparison.OrdinalIgnoreCase))
        {
            v = sensor.Contains("tdie", StringComparison.OrdinalIgnoreCase)
                ? v with { Confidence = MeasurementConfidence.Medium, Reason = "AMD Ryzen: Tctl/Tdie; en algunos modelos Tctl incluye un desfase respecto a la temperatura real." }
                : v with { Status = MeasurementStatus.Suspect, Confidence = MeasurementConfidence.Low,
                           Reason = "Solo hay Tctl: en algunos Ryzen incluye un desfase y no es la temperatura real del procesador." };
        }

        // The age check runs last, so it applies to every outcome, including Suspect readings.
        return v.WithStalenessCheck(now, maxAge);
    }

    // -------------------------------------------------------------- rankings ---

    /// <summary>Palabras que delatan un componente que no es el procesador.</summary>
    private static readonly string[] OtherComponentTokens =
        ["distance", "gpu", "memory", "dimm", "motherboard", "chipset", "vrm", "pch", "ssd", "nvme", "hdd", "disk"];

    /// <summary>
    /// Rankings de CPU/GPU. Cero significa que no es aceptable aun siendo un sensor
    /// de temperatura; los números más bajos son mejores.
    /// </summary>
    private static int CpuRank(string hw, string part)
    {
        // The hardware name is checked only for GPU vendors. Other components are detected from
        // the sensor part name.
        if (Contains(hw, GpuVendorTokens) || Contains(part, OtherComponentTokens)) return 0;
        // El paquete del procesador es la mejor lectura.
        if (part.Contains("cpu package", StringComparison.OrdinalIgnoreCase) ||
            part.Equals("package", StringComparison.OrdinalIgnoreCase)) return 1;
        if (part.Contains("tdie", StringComparison.OrdinalIgnoreCase)) return 2;
        if (part.Contains("core max", StringComparison.OrdinalIgnoreCase)) return 3;
        if (part.Contains("tctl", StringComparison.OrdinalIgnoreCase)) return 4;
        if (part.Contains("core average", StringComparison.OrdinalIgnoreCase)) return 5;
        if (part.Contains("cpu core", StringComparison.OrdinalIgnoreCase) ||
            part.StartsWith("core #", StringComparison.OrdinalIgnoreCase) ||
            part.StartsWith("p-core", StringComparison.OrdinalIgnoreCase) ||
            part.StartsWith("e-core", StringComparison.OrdinalIgnoreCase) ||
            part.StartsWith("ccd", StringComparison.OrdinalIgnoreCase)) return 6;
        // «CPU» a secas y «CPU Temperature» también cuentan. El vacío y cualquier otra cosa, no.
        return part.Equals("cpu", StringComparison.OrdinalIgnoreCase) ||
               part.Equals("cpu temperature", StringComparison.OrdinalIgnoreCase)
            ? 7 : 0;
    }

    private static int GpuRank(string hw, string part)
    {
        // La decisión se toma solo con el nombre del sensor: debe nombrar la GPU y no la CPU.
        if (!part.Contains("gpu", StringComparison.OrdinalIgnoreCase)) return 0;
        // Names that mention both GPU and CPU are rejected, to keep combined or integrated sensors
        // out of the graphics choice.
        if (part.Contains("cpu", StringComparison.OrdinalIgnoreCase)) return 0;
        // «Punto caliente» y «temperatura de la memoria» son magnitudes distintas de
        // la del núcleo: no compiten por el lugar del sensor del núcleo.
        if (Contains(part, HotSpotTokens)) return 0;
        // An explicit "gpu core" or "gpu temperature" gets rank 1. Any other GPU name that got
        // this far gets rank 2.
        return part.Contains("gpu core", StringComparison.OrdinalIgnoreCase) ||
               part.Contains("gpu temperature", StringComparison.OrdinalIgnoreCase)
            ? 1
            : 2;
    }

    // -------------------------------------------- identificación del canal ---

    private static readonly string[] GpuVendorTokens = ["nvidia", "geforce", "radeon", "rtx", "gtx", "arc(tm)"];

    /// <summary>Palabras que delatan un sensor secundario de la gráfica y no el del núcleo.</summary>
    private static readonly string[] HotSpotTokens = ["hot spot", "hotspot", "junction", "memory", "vram"];

    /// <summary>¿Hay alguna temperatura de la gráfica del punto caliente o de la memoria?</summary>
    private static bool HasOnlyHotSpot(IEnumerable<SensorReading> readings)
    {
        // This uses the same filters as Select (type, threshold, "gpu" in the part) so both agree
        // on which readings count.
        foreach (var r in readings)
        {
            if (r.Type != SensorType.Temperature) continue;
            var (_, part) = Split(r.SensorName, r.HardwareComponent);
            if (SensorNameClassifier.IsThresholdPart(part)) continue;
            if (!part.Contains("gpu", StringComparison.OrdinalIgnoreCase)) continue;
            if (Contains(part, HotSpotTokens)) return true;
        }
        return false;
    }

    /// <summary>
    /// Parte el nombre de un sensor en <c>(hardware, parte)</c>. La parte del
    /// <i>sensor</i> es la que guía los rechazos.
    /// </summary>
    private static (string Hardware, string Part) Split(string? sensorName, string? hardware)
    {
        return SensorNameClassifier.Split(sensorName, hardware);
    }

    private static bool Contains(string text, string[] tokens)
    {
        foreach (var t in tokens)
            if (text.Contains(t, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Convierte la fecha de la lectura en un <see cref="DateTimeOffset"/> UTC. Una hora
    /// <see cref="DateTimeKind.Local"/> se pasa a UTC; cualquier otra se toma como UTC.
    /// </summary>
    private static DateTimeOffset ToUtcOffset(DateTime ts) =>
        new(ts.Kind == DateTimeKind.Local ? ts.ToUniversalTime() : DateTime.SpecifyKind(ts, DateTimeKind.Utc));

}
