/*
 * Turns raw-input capture counters and per-device polling statistics into console text and CSV
 * rows. The per-second block works from the difference between two cumulative capture snapshots.
 * The summary is built in order: capture table, device table, per-device blocks, then one verdict
 * per device from PollingDiagnosisEngine, then the queue settings. Every device list is ordered by
 * DeviceBreakdownFormatter.OrderByReports, so CSV rows, text blocks and verdicts list devices in
 * the same order. The only shared state is the invariant culture used for every number.
 */
using System.Globalization;
using System.Text;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// Assembles the structured diagnostic output: the once-per-second block,
/// the global summary with per-device breakdown and verdict and the
/// frozen-schema CSV export. The formatter is stateless and pure -- it
/// never reads a clock -- so every string is directly testable; the monitor
/// feeds it the deltas between consecutive snapshots.
/// </summary>
public static class DiagnosticReportFormatter
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator and ',' as the grouping separator on
    /// every machine, so the comma-separated CSV columns and parsed values do not depend on the
    /// user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>CSV header row for the frozen diagnostic export schema.</summary>
    public static string CsvHeader => "second,device,device_path,interface,vid_pid,kind,host,window_is_foreground,cursor_inside_window,current_hz,avg_hz,peak_hz,sustained_1s_hz,p95_hz,near_max_fraction,device_reports,wm_input,total_reports,motion_reports,no_motion_reports,mean_batch,proc_mean_us,proc_max_us,proc_p99_us,gap_mean_us,gap_max_us,gap_p99_us,buffer_empty_calls,errors,last_second_motion,peak_second_motion,counts_total,mean_counts_per_report,counts_per_s_last,counts_per_s_peak,hist_1,hist_2,hist_3_4,hist_5_8,hist_9_16,hist_17p,absolute_reports";

    /// <summary>
    /// One CSV data row for a device in one completed second. The host, window
    /// and cursor columns default to the legacy unavailable context
    /// when no context is given.
    /// </summary>
    public static string CsvRow(int second, DevicePollingInfo device, RawInputCaptureDiagnostics capture, HostCsvContext? context = null)
    {
        // With no context, every row falls back to HostCsvContext.Legacy for the host, foreground
        // and cursor columns.
        var host = context ?? HostCsvContext.Legacy;
        // The prefix must line up with CsvHeader from "second" through "peak_second_motion", which
        // is 31 columns. The columns from counts_total onward come from
        // MotionReportFormatter.CsvValues. Capture columns are session-wide, so every device row
        // for the same second repeats them. Only the name and path go through Quote. A null
        // Interface or a device without VID/PID gives an empty cell.
        var prefix = new[]
        {
            second.ToString(Inv),
            Quote(device.ShortName),
            Quote(device.DevicePath),
            device.Interface ?? string.Empty,
            device.Identity.HasVidPid ? device.Identity.VidPidCompact : string.Empty,
            device.Kind.ToString(),
            host.Host,
            Fraction(host.Foreground),
            Fraction(host.Inside),
            Hz(device.CurrentHz), Hz(device.AverageHz), Hz(device.PeakHz), Hz(device.Sustained1sHz), Hz(device.P95Hz),
            device.NearMaxFraction.ToString("F3", Inv),
            device.TotalReports.ToString(Inv), capture.WmInputCount.ToString(Inv), capture.TotalReports.ToString(Inv),
            capture.MotionReports.ToString(Inv), capture.NoMotionReports.ToString(Inv), capture.MeanBatchSize.ToString("F2", Inv),
            Hz(capture.ProcessTimeUs.MeanUs), Hz(capture.ProcessTimeUs.MaxUs), Hz(capture.ProcessTimeUs.P99Us),
            Hz(capture.BatchGapUs.MeanUs), Hz(capture.BatchGapUs.MaxUs), Hz(capture.BatchGapUs.P99Us),
            capture.BufferEmptyCalls.ToString(Inv), capture.ErrorCount.ToString(Inv),
            capture.LastSecondMotionReports.ToString(Inv), capture.PeakSecondMotionReports.ToString(Inv),
        };
        // Joining on ',' is only valid because free-text columns were quoted above and numbers use
        // the invariant culture.
        return string.Join(',', prefix.Concat(MotionReportFormatter.CsvValues(device.Motion)));
    }

    /// <summary>One CSV data row per device for a completed second, ordered by total reports.</summary>
    public static IReadOnlyList<string> CsvRows(int second, IReadOnlyList<DevicePollingInfo> devices, RawInputCaptureDiagnostics capture, HostCsvContext? context = null)
        => DeviceBreakdownFormatter.OrderByReports(devices).Select(d => CsvRow(second, d, capture, context)).ToList();

    /// <summary>
    /// The once-per-second block (~3 lines per second): the global
    /// WM_INPUT / report / batch / error line, then only the devices that
    /// received informes in that second, each with its CNT histogram.
    /// <paramref name="context"/> appends the host and, when known, the
    /// foreground and cursor fractions; legacy callers omit it unchanged.
    /// </summary>
    public static IReadOnlyList<string> FormatSecondBlock(RawInputCaptureDiagnostics previous, RawInputCaptureDiagnostics current, IReadOnlyList<DevicePollingInfo>? devices = null, double? dpi = null, HostCsvContext? context = null)
    {
        // Capture counters are cumulative, so each per-second figure is current minus previous.
        // The caller must pass the earlier snapshot as previous, otherwise the deltas come out
        // negative.
        var wmDelta = current.WmInputCount - previous.WmInputCount;
        var reportDelta = current.TotalReports - previous.TotalReports;
        var motionDelta = current.MotionReports - previous.MotionReports;
        // Worked example: WM_INPUT going from 1000 to 1500 and reports from 4000 to 8000 gives
        // 4000 / 500 = 8.0 reports per message. A second with no WM_INPUT shows 0 instead of
        // dividing by zero.
        var meanBatch = wmDelta > 0 ? (double)reportDelta / wmDelta : 0;
        var emptyDelta = current.BufferEmptyCalls - previous.BufferEmptyCalls;
        var errorDelta = current.ErrorCount - previous.ErrorCount;

        // The mean gap and p99 processing time come straight from the current snapshot, not from a
        // delta. The p99 value is therefore cumulative, which is why it is labelled "acum.".
        var lines = new List<string>
        {
            "  [diag] WM_INPUT/s: " + wmDelta.ToString(Inv)
                + " | informes/s: " + reportDelta.ToString(Inv) + " (con movimiento: " + motionDelta.ToString(Inv) + ")"
                + " | lote medio: " + meanBatch.ToString("F1", Inv)
                + " | " + "hueco medio: " + current.BatchGapUs.MeanUs.ToString("F0", Inv) + " µs"
                + " | proceso p99 (acum.): " + current.ProcessTimeUs.P99Us.ToString("F0", Inv) + " µs"
                + " | vacías/s: " + emptyDelta.ToString(Inv) + " | errores/s: " + errorDelta.ToString(Inv)
                + HostSuffix(context),
        };

        // A null device list gives only the global line. Devices for which SecondLine returns null
        // add no line.
        foreach (var device in DeviceBreakdownFormatter.OrderByReports(devices ?? []))
        {
            var motionLine = MotionReportFormatter.SecondLine(device, dpi);
            if (motionLine is not null)
            {
                lines.Add(motionLine);
            }
        }

        return lines;
    }

    private static string HostSuffix(HostCsvContext? context)
    {
        // Without a context the suffix is empty, so callers that pass no context get exactly the
        // unchanged line.
        if (context is not { } host)
        {
            return string.Empty;
        }
        var suffix = " | host: " + host.Host;
        // Foreground and cursor values are fractions from 0 to 1, shown as whole percentages; for
        // example 0.456 becomes "46 %". A missing fraction drops that part of the suffix.
        if (host.Foreground is { } fg)
        {
            suffix += " | primer plano: " + (fg * 100).ToString("F0", Inv) + " %";
        }
        if (host.Inside is { } inside)
        {
            suffix += " | cursor dentro: " + (inside * 100).ToString("F0", Inv) + " %";
        }
        return suffix;
    }

    /// <summary>
    /// A null fraction becomes an empty CSV cell rather than 0. A value of 0.5 is written as
    /// "0.50".
    /// </summary>
    private static string Fraction(double? value)
        => value is { } v ? v.ToString("F2", Inv) : string.Empty;

    /// <summary>
    /// The global summary: the Capture table, then a per-device
    /// breakdown, finishing with the automated verdict — one pass per device
    /// over <see cref="PollingDiagnosisEngine"/> — and the queue settings.
    /// </summary>
    public static IReadOnlyList<string> FormatSummary(
        IReadOnlyList<DevicePollingInfo> devices,
        RawInputCaptureDiagnostics capture,
        MouseQueueSettings queue,
        double? expectHz,
        double? dpi = null)
    {
        var lines = new List<string>
        {
            string.Empty,
            "=== RESUMEN DE DIAGNÓSTICO ===",
        };

        lines.AddRange(CaptureTable(capture));

        lines.Add(string.Empty);
        lines.Add("Dispositivos");
        // An empty list prints this notice. The device table and blocks are skipped, but the
        // verdict heading and queue settings still follow.
        if (devices.Count == 0)
        {
            lines.Add("  No se recibió ningún informe de ratón ni de mando HID.");
        }
        // The same ordered list feeds the table, the device blocks, and the verdicts, where it is
        // also passed as the peer list.
        var ordered = DeviceBreakdownFormatter.OrderByReports(devices);
        if (ordered.Count > 0)
        {
            lines.AddRange(DeviceBreakdownFormatter.SummaryTable(ordered));
        }
        foreach (var device in ordered)
        {
            lines.AddRange(DeviceBlock(device, dpi, expectHz));
        }

        lines.Add(string.Empty);
        // The heading shows the declared rate, for example an expectHz of 8000 gives "(tasa
        // declarada: 8000 Hz)". Without one it notes that --expect was not given.
        lines.Add("VEREDICTO" + (expectHz is { } expect ? " (tasa declarada: " + expect.ToString("F0", Inv) + " Hz)" : " (sin --expect)"));
        foreach (var device in ordered)
        {
            // Each device is evaluated separately but sees every other device through the peer
            // list.
            lines.AddRange(VerdictLines(device, ordered, capture, queue, expectHz, dpi));
        }

        lines.Add(string.Empty);
        lines.AddRange(queue.Describe());

        return lines;
    }

    /// <summary>
    /// The host comparison block for a two-host session: one finding
    /// per device, produced by <c>DiagnosisEngine.CompareHosts</c>. Rendered
    /// in addition to the regular summary, never instead of it.
    /// </summary>
    public static IReadOnlyList<string> FormatHostComparison(IReadOnlyList<DiagnosisFinding> findings)
    {
        List<string> lines =
        [
            string.Empty,
            "COMPARACIÓN DE ANFITRIONES (ventana en primer plano frente a receptor en segundo plano)",
        ];
        // With no findings the block still appears, showing a placeholder line instead of being
        // left out.
        if (findings.Count == 0)
        {
            lines.Add("    sin datos suficientes para comparar (se necesitan ambos anfitriones y >= 200 informes en la ventana).");
            return lines;
        }
        foreach (var finding in findings)
        {
            // Finding messages can span several lines. Each line is indented four spaces so it
            // nests under the heading.
            foreach (var part in finding.Message.Split('\n'))
            {
                lines.Add("    " + part);
            }
        }
        return lines;
    }

    /// <summary>
    /// Whole-session totals from one snapshot; unlike the per-second block, nothing here is a
    /// delta.
    /// </summary>
    private static IEnumerable<string> CaptureTable(RawInputCaptureDiagnostics c)
    {
        yield return "Captura Raw Input (hilo dedicado)";
        yield return Row("WM_INPUT recibidos", N(c.WmInputCount));
        yield return Row("Informes totales", N(c.TotalReports));
        yield return Row("  con movimiento", N(c.MotionReports));
        yield return Row("  sin movimiento (solo botones/rueda o delta 0,0)", N(c.NoMotionReports));
        yield return Row("  leídos con GetRawInputData (el propio WM_INPUT)", N(c.SingleReadReports));
        yield return Row("  leídos con GetRawInputBuffer (cola)", N(c.BufferReadReports));
        yield return Row("Tamaño de lote (informes por WM_INPUT), media", c.MeanBatchSize.ToString("F2", Inv));
        // The loop stops at the shorter of the labels and the histogram, so a length mismatch
        // cannot index past either list.
        for (var i = 0; i < RawInputCaptureDiagnostics.BatchBucketLabels.Count && i < c.BatchSizeHistogram.Count; i++)
        {
            yield return Row("  lotes de " + RawInputCaptureDiagnostics.BatchBucketLabels[i], N(c.BatchSizeHistogram[i]));
        }
        yield return Row("Llamadas GetRawInputBuffer con datos", N(c.BufferCalls));
        yield return Row("Llamadas GetRawInputBuffer vacías (devolvieron 0)", N(c.BufferEmptyCalls));
        yield return Row("Errores de lectura", c.ErrorCount.ToString(Inv)
            + " (buffer insuficiente 122: " + c.InsufficientBufferErrors.ToString(Inv)
            + ", otros: " + c.OtherErrors.ToString(Inv)
            + ", último código: " + c.LastErrorCode.ToString(Inv) + ")");
        yield return Row("Proceso por lote (µs)", Timing(c.ProcessTimeUs));
        // Pauses longer than 100 ms are left out of the gap statistics and only counted here.
        yield return Row("Hueco entre lotes (µs)", Timing(c.BatchGapUs)
            + "; pausas > 100 ms excluidas: " + c.IdleBreaks.ToString(Inv));
        yield return Row("Informes con movimiento por segundo", "último " + c.LastSecondMotionReports.ToString(Inv) + ", máximo " + c.PeakSecondMotionReports.ToString(Inv));
    }

    /// <summary>
    /// One device's commentary block: rate statistics
    /// and, for mice, the motion summary lines — without a verdict.
    /// </summary>
    private static IEnumerable<string> DeviceBlock(DevicePollingInfo d, double? dpi, double? expectHz)
    {
        var identity = d.Identity;
        // Any kind other than Gamepad is labelled as a mouse.
        var kind = d.Kind is PollingDeviceKind.Gamepad ? "Mando" : "Ratón";
        yield return "  [" + kind + "] " + DeviceBreakdownFormatter.Label(d) + " | " + identity.VidPidText
            + " | XUSB/XInput: " + (identity.IsXusb ? "sí" : "no");
        yield return "      Hz actual " + d.CurrentHz.ToString("F0", Inv)
            + " | promedio (solo tramos con movimiento) " + d.AverageHz.ToString("F0", Inv)
            + " | pico máx " + d.PeakHz.ToString("F0", Inv) + " | informes " + d.TotalReports.ToString("N0", Inv);
        yield return "      Pico sostenido 1 s: " + d.Sustained1sHz.ToString("F0", Inv) + " Hz"
            + " | P95 (ventanas activas de 250 ms): " + d.P95Hz.ToString("F0", Inv) + " Hz"
            + " | " + "ventanas ≥ 90 % del máximo: " + (d.NearMaxFraction * 100).ToString("F0", Inv) + " %";
        // XUSB devices get a warning about the rate limit in that mode.
        if (identity.IsXusb)
        {
            yield return "      ADVERTENCIA: En modo XInput/Xbox 360 el protocolo USB limita a ~1000 Hz; para aprovechar 8 kHz el mando debe estar en modo HID/DInput/Switch (según el fabricante).";
        }
        // Motion and count summaries apply only to mice; gamepads stop after the rate lines.
        if (d.Kind is not PollingDeviceKind.Gamepad)
        {
            foreach (var line in MotionReportFormatter.SummaryLines(d.Motion, dpi, expectHz))
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// The automated verdict for one device: its label, then every finding of
    /// <see cref="PollingDiagnosisEngine.Evaluate"/>, one indented line per message line.
    /// </summary>
    private static IEnumerable<string> VerdictLines(DevicePollingInfo device, IReadOnlyList<DevicePollingInfo> peers, RawInputCaptureDiagnostics capture, MouseQueueSettings queue, double? expectHz, double? dpi)
    {
        // A verdict is computed from the device, the session capture, the declared rate, the queue
        // settings, DPI and all peers.
        var verdict = PollingDiagnosisEngine.Evaluate(new DiagnosisInput(device, capture, expectHz, queue, dpi, peers));
        yield return "  [" + DeviceBreakdownFormatter.Label(device) + "]";
        foreach (var finding in verdict.Findings)
        {
            foreach (var part in finding.Message.Split('\n'))
            {
                yield return "    " + part;
            }
        }
    }

    /// <summary>
    /// Two spaces of indent plus "label: value" keep the capture table rows aligned under their
    /// heading.
    /// </summary>
    private static string Row(string label, string value) => "  " + label + ": " + value;

    /// <summary>
    /// "N0" with invariant culture groups thousands with commas, for example 1234567 becomes
    /// "1,234,567".
    /// </summary>
    private static string N(long value) => value.ToString("N0", Inv);

    /// <summary>
    /// Despite the name, this is plain one-decimal formatting. CsvRow also uses it for the
    /// microsecond timing columns.
    /// </summary>
    private static string Hz(double value) => value.ToString("F1", Inv);

    private static string Timing(TimingStats t)
        => "media " + t.MeanUs.ToString("F0", Inv) + ", máx " + t.MaxUs.ToString("F0", Inv)
            + ", p99 ≈ " + t.P99Us.ToString("F0", Inv) + " (n = " + t.Count.ToString(Inv) + ")";

    /// <summary>
    /// A field is wrapped in quotes only if it contains a comma, quote or line break, and inner
    /// quotes are doubled. For example, a,"b" becomes "a,""b""".
    /// </summary>
    private static string Quote(string text)
        => text.IndexOfAny([',', '"', '\n', '\r']) < 0 ? text : new StringBuilder("\"").Append(text.Replace("\"", "\"\"")).Append('"').ToString();
}
