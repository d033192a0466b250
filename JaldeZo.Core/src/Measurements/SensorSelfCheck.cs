namespace JaldeZo.Core.Measurements;

using System.Globalization;

/// <summary>
/// Auto-diagnóstico de sensores. Toda comprobación devuelve un
/// <see cref="MeasurementResult{T}"/> con estado y razón: nunca adivina y jamás
/// escribe un 0 que la interfaz pueda presentar como dato real.
/// </summary>
public static class SensorSelfCheck
{
    // --- TemperatureRange ---
    // Límites generosos: el techo para CPU/GPU es 125 °C y el del disco 100 °C;
    // 0 °C, negativo o no numérico → `NotAvailable`.
    public const double MaxCpuGpuCelsius = 125.0;
    public const double MaxDiskCelsius = 100.0;

    /// <summary>Muestras consecutivas idénticas (con el uso moviéndose) que delatan un sensor congelado.</summary>
    public const int MinSamplesForFrozenCheck = 6;

    /// <summary>Oscilación mínima (puntos de carga) para considerar que el uso se movió de verdad.</summary>
    public const double MinLoadSwingPercent = 25.0;

    private const double SameValueEpsilon = 0.01;

    /// <summary>
    /// Valida una temperatura (CPU/GPU/disco). 0, negativo o no numérico ⇒
    /// `NotAvailable` (nunca se muestra como "0 °C"); el resto se valida contra
    /// el rango [0, <paramref name="maxCelsius"/>].
    /// </summary>
    public static MeasurementResult<double> Temperature(
        double value, string source, DateTimeOffset now, MeasurementConfidence confidence, double maxCelsius)
    {
        // Zero is grouped with negatives and NaN because the UI must never show "0 °C" as a real
        // reading; a genuine 0.0 is therefore reported as missing too.
        if (!double.IsFinite(value) || value <= 0.0)
            return MeasurementResult<double>.NotAvailable(
                "°C", source, "El sensor devolvió 0, un valor negativo o no numérico: se trata como sin lectura.", now);

        // Only finite, positive values reach the range check, so the lower bound of 0.0 never
        // rejects anything here; maxCelsius (125 or 100) does the work.
        return MeasurementRange.Validate(
            MeasurementResult<double>.Ok(value, "°C", source, now, confidence), 0.0, maxCelsius);
    }

    /// <summary>
    /// Detección de sensor congelado: si el uso cambió (oscilación suficiente)
    /// pero todas las muestras del sensor (al menos
    /// <see cref="MinSamplesForFrozenCheck"/>) son idénticas, la lectura pasa a
    /// `Suspect` ("sensor posiblemente congelado") en vez de mostrarla como buena.
    /// </summary>
    public static MeasurementResult<double> ApplyFrozenCheck(
        MeasurementResult<double> latest, IReadOnlyList<SensorSample> samples)
    {
        ArgumentNullException.ThrowIfNull(latest);
        ArgumentNullException.ThrowIfNull(samples);
        // Readings already NotAvailable or Suspect pass through untouched, and fewer than six
        // samples give no basis to call a sensor frozen.
        if (latest.Status != MeasurementStatus.Ok || samples.Count < MinSamplesForFrozenCheck)
            return latest;

        var first = samples[0].Value;
        // Every sample is compared with the first, so drift up to 0.01 in either direction still
        // counts as identical; one real change clears the sensor.
        if (samples.Any(s => Math.Abs(s.Value - first) > SameValueEpsilon))
            return latest; // la lectura sí cambia: sensor vivo

        var loads = samples
            .Where(s => s.LoadPercent is not null)
            .Select(s => s.LoadPercent!.Value)
            .ToArray();
        // Samples without a load are dropped before counting, so six readings with only five loads
        // are not judged. A swing of 30→55 (25 points) is enough; 30→54 is not.
        if (loads.Length < MinSamplesForFrozenCheck || (loads.Max() - loads.Min()) < MinLoadSwingPercent)
            return latest; // el uso no se movió: no hay base para sospechar

        // Only status, confidence and reason change; value, unit, source and time are kept so the
        // caller still sees the frozen number.
        return latest with
        {
            Status = MeasurementStatus.Suspect,
            Confidence = MeasurementConfidence.Low,
            Reason = string.Create(CultureInfo.InvariantCulture,
                $"La lectura fue idéntica en {samples.Count} muestras mientras el uso cambió; el sensor podría estar congelado."),
        };
    }

    /// <summary>
    /// VRAM usada: validada contra la VRAM total del equipo. Total ≤ 0
    /// o usada negativa ⇒ `NotAvailable` (nunca se muestra como "0 B de 0 B");
    /// usada mayor que la total ⇒ `Suspect` con el porqué.
    /// </summary>
    public static MeasurementResult<long> VramUsed(
        long usedBytes, long totalBytes, string source, DateTimeOffset now)
    {
        // A missing total makes used-versus-total impossible to check, so this returns
        // NotAvailable rather than a "0 B of 0 B" reading.
        if (totalBytes <= 0 || usedBytes < 0)
            return MeasurementResult<long>.NotAvailable(
                "B", source, "Falta la VRAM total o la usada para contrastarlas.", now);

        // Used equal to total is still Ok; only strictly greater becomes Suspect, and the value is
        // kept.
        return usedBytes <= totalBytes
            ? MeasurementResult<long>.Ok(usedBytes, "B", source, now, MeasurementConfidence.High)
            : MeasurementResult<long>.Suspect(usedBytes, "B", source,
                "La VRAM usada es mayor que la total.", now);
    }

    /// <summary>
    /// Ante dos fuentes, se queda con la primaria si tiene dato y
    /// registra la discrepancia si la diferencia supera
    /// <paramref name="maxDelta"/>; si la primaria no tiene dato se queda con la
    /// secundaria. Si ninguna tiene dato, devuelve la primaria.
    /// </summary>
    public static SourceComparison CompareSources(
        MeasurementResult<double> primary, MeasurementResult<double> secondary, double maxDelta)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(secondary);

        var primaryOk = primary.Status == MeasurementStatus.Ok;
        var secondaryOk = secondary.Status == MeasurementStatus.Ok;
        // When the primary has no data the secondary is chosen if it is Ok; otherwise the failed
        // primary is returned so its own reason survives.
        if (!primaryOk) return new SourceComparison(secondaryOk ? secondary : primary, null);
        if (!secondaryOk) return new SourceComparison(primary, null);

        // The primary is always chosen when both are Ok; the delta only decides whether a
        // discrepancy note is attached. Primary 71.3 and secondary 64.0 with maxDelta 5 give a
        // note.
        var discrepancy = Math.Abs(primary.Value - secondary.Value) > maxDelta
            ? string.Create(CultureInfo.InvariantCulture,
                $"{primary.Source} indica {primary.Value:0.#} y {secondary.Source} indica {secondary.Value:0.#} ({primary.Unit}); se usa {primary.Source}.")
            : null;
        return new SourceComparison(primary, discrepancy);
    }
}
