/*
 * Turns a mouse's motion-count statistics into text in three shapes: CSV fields for the CsvColumns
 * header, one diagnostic line per device, and a multi-line summary. Every number is formatted with
 * the invariant culture through I, so decimals always use a point. When a positive DPI is
 * supplied, counts per second are converted to cm/s and appended. Otherwise that speed text is
 * left out. Histogram output always has one entry per label in MotionCountsInfo.BucketLabels.
 */
using System.Globalization;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware.Diagnostics;

public static class MotionReportFormatter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The order must match the yields in CsvValues. The histogram columns assume one per bucket
    /// label, followed by absolute_reports last.
    /// </summary>
    public const string CsvColumns =
        "counts_total,mean_counts_per_report,counts_per_s_last,counts_per_s_peak,hist_1,hist_2,hist_3_4,hist_5_8,hist_9_16,hist_17p,absolute_reports";

    public static IEnumerable<string> CsvValues(MotionCountsInfo m)
    {
        yield return m.MotionCountsTotal.ToString(Inv);
        yield return m.MeanCountsPerReport.ToString("F2", Inv);
        yield return m.CountsPerSecondLast.ToString("F1", Inv);
        yield return m.CountsPerSecondPeak.ToString("F1", Inv);
        for (var i = 0; i < MotionCountsInfo.BucketLabels.Count; i++)
        {
            // Buckets missing from the histogram are written as 0, so the field count follows
            // BucketLabels rather than the histogram's length. Histogram entries beyond the label
            // count are dropped.
            yield return (i < m.Histogram.Count ? m.Histogram[i] : 0).ToString(Inv);
        }

        yield return m.AbsoluteReports.ToString(Inv);
    }

    public static string? SecondLine(DevicePollingInfo device, double? dpi)
    {
        var m = device.Motion;
        // Yields null for non-mouse devices and for mice with neither motion data nor absolute
        // reports, so callers can skip the line.
        if (device.Kind != PollingDeviceKind.Mouse || (!m.HasData && m.AbsoluteReports <= 0))
        {
            return null;
        }

        var line = I($"  [diag] {DeviceBreakdownFormatter.Label(device)}: cuentas/informe: {m.MeanCountsPerReport:F2} (mediana ≈ {m.MedianCountsPerReport:F1}) | ") +
                   I($"cuentas/s: {m.CountsPerSecondLast:F0} (pico {m.CountsPerSecondPeak:F0}){SpeedSuffix(m.CountsPerSecondLast, dpi)}");
        if (m.AbsoluteReports > 0)
        {
            line += I($" | informes absolutos: {m.AbsoluteReports}");
        }

        return line;
    }

    public static IEnumerable<string> SummaryLines(MotionCountsInfo m, double? dpi, double? expectHz)
    {
        yield return I($"      Cuentas de movimiento (informes relativos con movimiento: {m.MotionReports:N0}): total {m.MotionCountsTotal:N0} | ") +
                     I($"media {m.MeanCountsPerReport:F2} por informe | mediana ≈ {m.MedianCountsPerReport:F1} | ") +
                     I($"con 1 cuenta: {m.OneCountFraction * 100:F0} %");

        yield return I($"      Cuentas/s: último {m.CountsPerSecondLast:F0} | pico {m.CountsPerSecondPeak:F0}{SpeedSuffix(m.CountsPerSecondPeak, dpi, " (pico)")}");

        // The required-speed line needs both a positive DPI and an expected rate. With unknown DPI
        // a hint about --dpi is shown instead. A known DPI without an expected rate adds nothing.
        if (dpi is > 0 && expectHz is { } expected)
        {
            yield return I($"      Para {expectHz:F0} Hz con 1 cuenta por informe hacen falta ≥ {MotionCountsInfo.CountsToCmPerSecond(expected, dpi.Value):F1} cm/s a {dpi:F0} DPI");
        }
        else if (dpi is not > 0)
        {
            yield return "      DPI desconocidos: usa --dpi <n> para convertir cuentas/s a velocidad.";
        }

        yield return "      Histograma de cuentas por informe: " + Histogram(m) + I($" | informes absolutos: {m.AbsoluteReports}");
    }

    private static string Histogram(MotionCountsInfo m)
    {
        var parts = new List<string>(MotionCountsInfo.BucketLabels.Count);
        for (var i = 0; i < MotionCountsInfo.BucketLabels.Count; i++)
        {
            // Same zero padding as CsvValues, so the CSV and the summary list the same buckets.
            var value = i < m.Histogram.Count ? m.Histogram[i] : 0;
            parts.Add(I($"{MotionCountsInfo.BucketLabels[i]}:{value:N0}"));
        }

        return string.Join(" | ", parts);
    }

    private static string I(FormattableString text) => text.ToString(Inv);

    /// <summary>
    /// A null, zero or negative DPI yields an empty string. The tag only marks which rate was
    /// converted, as in " (pico)".
    /// </summary>
    private static string SpeedSuffix(double countsPerSecond, double? dpi, string tag = "") =>
        dpi is > 0
            ? I($" ≈ {MotionCountsInfo.CountsToCmPerSecond(countsPerSecond, dpi.Value):F1} cm/s{tag} a {dpi:F0} DPI")
            : string.Empty;
}
