using JaldeZo.Core.Models;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Construye la fila ya formateada de la tabla de periféricos a partir de un
/// <see cref="DevicePollingInfo"/> y la frecuencia declarada conocida (vendor-specific, opcional).
/// </summary>
public static class PollingDeviceRowFactory
{
    public static PollingDeviceRow From(DevicePollingInfo d, double? declaredHz = null)
    {
        // Anything that is not a mouse is labelled as a gamepad.
        var kind = d.Kind == PollingDeviceKind.Mouse ? "Ratón" : "Mando";
        // Raw Input para las fuentes Raw Input; en otro caso, estimación vía XInput (~1000 Hz máx.).
        var source = d.Source is MeasurementSource.RawInput or MeasurementSource.RawInputFallback
            ? "Raw Input"
            : "estimado vía XInput (máx. ≈1000 Hz)";
        return new PollingDeviceRow(
            d.ShortName,
            kind,
            DescribeHz(d),
            source,
            DescribeNote(d),
            PeripheralsMotionAdvice.CountsPerReport(d),
            PeripheralsMotionAdvice.Advice(d, declaredHz));
    }

    /// <summary>
    /// Only gamepads get this note, and the larger of peak and average decides whether the XInput
    /// cap is reached.
    /// </summary>
    private static string DescribeNote(DevicePollingInfo d)
    {
        // XInput limita a ~1000 Hz por protocolo.
        return d.Kind == PollingDeviceKind.Gamepad && XInputNote.Applies(d.Identity, System.Math.Max(d.PeakHz, d.AverageHz))
            ? "Modo XInput/Xbox 360: el protocolo limita a ~1000 Hz. Para 8 kHz usa el modo HID/DInput/Switch del mando."
            : string.Empty;
    }

    /// <summary>
    /// Zero or negative totals mean nothing was measured, so no rate is shown at all.
    /// </summary>
    private static string DescribeHz(DevicePollingInfo d)
    {
        if (d.TotalReports <= 0)
            return "sin datos";
        // An idle device shows its average rather than the current rate, which is meaningless at
        // rest.
        return d.IsActive ? $"{d.CurrentHz:F0} Hz" : $"reposo (media {d.AverageHz:F0} Hz)";
    }
}

/// <summary>
/// Optional columns default to empty so a blank cell means nothing to report.
/// </summary>
public sealed record PollingDeviceRow(string Name,
                                      string Kind,
                                      string Hz,
                                      string Source,
                                      string Note = "",
                                      string CountsPerReport = "",
                                      string Advice = "");
