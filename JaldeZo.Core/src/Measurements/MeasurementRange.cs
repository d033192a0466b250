/*
 * Marks an Ok double measurement as Suspect, with low confidence and a reason, when its value is
 * non-finite or outside an inclusive range. Measurements in any other status pass through
 * unchanged.
 */
namespace JaldeZo.Core.Measurements;

public static class MeasurementRange
{
    public static MeasurementResult<double> Validate(
        MeasurementResult<double> measurement,
        double min,
        double max)
    {
        ArgumentNullException.ThrowIfNull(measurement);

        if (measurement.Status != MeasurementStatus.Ok)
        {
            return measurement;
        }

        var value = measurement.Value;
        // With min 0 and max 100, the value 100 passes, but 100.1 or NaN fails.
        var plausible = double.IsFinite(value) && value >= min && value <= max;
        return plausible
            ? measurement
            : measurement with
            {
                Status = MeasurementStatus.Suspect,
                Confidence = MeasurementConfidence.Low,
                Reason = $"Valor fuera del rango plausible ({min} a {max} {measurement.Unit}).",
            };
    }
}
