/*
 * An immutable measurement record carrying a value with its unit, source, timestamp, status,
 * confidence and optional reason. Factory methods build Ok, NotAvailable and Suspect results.
 * WithStalenessCheck and the range validator derive downgraded copies through with-expressions,
 * and ToDisplayText renders the final state with a status prefix.
 */
using System.Globalization;

namespace JaldeZo.Core.Measurements;

public sealed record MeasurementResult<T>(
    T Value,
    string Unit,
    string Source,
    DateTimeOffset Timestamp,
    MeasurementStatus Status,
    MeasurementConfidence Confidence,
    string? Reason = null)
{
    public static MeasurementResult<T> Ok(
        T value,
        string unit,
        string source,
        DateTimeOffset now,
        MeasurementConfidence confidence)
    {
        return new MeasurementResult<T>(value, unit, source, now, MeasurementStatus.Ok, confidence);
    }

    public static MeasurementResult<T> NotAvailable(
        string unit,
        string source,
        string reason,
        DateTimeOffset now)
    {
        // No value exists here, so default! fills Value, and ToDisplayText checks Status before
        // reading it.
        return new MeasurementResult<T>(
            default!,
            unit,
            source,
            now,
            MeasurementStatus.NotAvailable,
            MeasurementConfidence.Low,
            reason);
    }

    public static MeasurementResult<T> Suspect(
        T value,
        string unit,
        string source,
        string reason,
        DateTimeOffset now)
    {
        return new MeasurementResult<T>(
            value,
            unit,
            source,
            now,
            MeasurementStatus.Suspect,
            MeasurementConfidence.Low,
            reason);
    }

    public MeasurementResult<T> WithStalenessCheck(DateTimeOffset now, TimeSpan maxAge)
    {
        // Only Ok results can go stale, and the age check is inclusive, so a reading exactly
        // maxAge old stays Ok.
        if (Status != MeasurementStatus.Ok || now - Timestamp <= maxAge)
        {
            return this;
        }

        // The age is rounded to whole seconds for the reason text, so 90.6 s becomes 91.
        var ageSeconds = (int)Math.Round((now - Timestamp).TotalSeconds);
        return this with
        {
            Status = MeasurementStatus.Stale,
            Confidence = MeasurementConfidence.Low,
            Reason = $"El dato tiene {ageSeconds} s de antigüedad.",
        };
    }

    public string ToDisplayText(CultureInfo culture)
    {
        // A null Value also shows as not available, which covers reference-type results whose
        // default is null.
        if (Status == MeasurementStatus.NotAvailable || Value is null)
        {
            return "No disponible";
        }

        // Formattable values follow the given culture, so 3.5 renders as 3,5 under a comma-decimal
        // culture.
        var valueText = Value is IFormattable formattable
            ? formattable.ToString(null, culture)
            : Value.ToString();
        var measuredText = string.IsNullOrWhiteSpace(Unit) ? valueText : $"{valueText} {Unit}";

        return Status switch
        {
            MeasurementStatus.Stale => $"Dato desactualizado: {measuredText}",
            MeasurementStatus.Suspect => $"Valor sospechoso: {measuredText}",
            _ => measuredText ?? string.Empty,
        };
    }
}
