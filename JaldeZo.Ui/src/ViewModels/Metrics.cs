using JaldeZo.Core.Models;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Immutable MODEL (not a view) for the advanced mouse telemetry card. Built once
/// per <see cref="MousePollingRateStats"/> snapshot; the view just binds its
/// strings.
/// </summary>
public sealed record MouseBenchView(
    string InstantHz,
    string AverageHz,
    string PeakHz,
    string Interval,
    string Jitter,
    string Stability,
    string LiveFeedback,
    bool IsActive,
    // How the rate was measured (Raw Input device) + cadence metrics added for honesty.
    string SourceText = "",
    string Sustained1s = "--",
    string P95 = "--")
{
    public static MouseBenchView Empty { get; } = new("-- Hz", "-- Hz", "-- Hz", "-- ms", "-- µs", "--", string.Empty, false, "", "--", "--");

    /// <summary>Explicit placeholder for "not measured" so the UI never shows fake data.</summary>
    public const string NoData = "sin datos";

    /// <summary>Placeholder for metrics that a backend does not expose (XInput).</summary>
    public const string Dash = "—";

    public static MouseBenchView From(MousePollingRateStats s)
    {
        // No samples flowing yet (no mouse / not moved / Raw Input unavailable):
        // never fabricate "0 Hz" — show an explicit "no data" state instead.
        if (s.SampleCount <= 0)
            return new MouseBenchView(NoData, NoData, NoData, "-- ms", "-- µs", "--", string.Empty, false, "Fuente: sin datos (mueve el ratón)", "--", "--");

        return new MouseBenchView(
            InstantHz: s.CurrentHz > 0 ? $"{s.CurrentHz:F0} Hz" : "0 Hz (Detenido)",
            AverageHz: $"{s.AverageHz:F0} Hz",
            PeakHz:    $"{s.PeakHz:F0} Hz",
            Interval:  $"{s.PollingIntervalMs:F2} ms",
            Jitter:    $"±{s.JitterMicroseconds:F1} µs",
            Stability: s.StabilityRating,
            LiveFeedback: $"Muestras: {s.SampleCount:N0} | Intervalo: {s.PollingIntervalMs:F2} ms | Latencia Ratón: {s.TheoreticalInputLagMs:F2} ms",
            IsActive:  s.CurrentHz > 0,
            SourceText: DescribeSource(s),
            Sustained1s: FormatOrDash(s.Sustained1sHz),
            P95: FormatOrDash(s.P95Hz));
    }

    /// <summary>
    /// Zero or negative values show a dash instead of "0 Hz".
    /// </summary>
    private static string FormatOrDash(double hz) => hz > 0 ? $"{hz:F0} Hz" : Dash;

    private static string DescribeSource(MousePollingRateStats s)
    {
        // A blank device name adds nothing, so no dangling separator is shown.
        string device = string.IsNullOrWhiteSpace(s.DeviceName) ? string.Empty : " · " + s.DeviceName;
        return s.Source switch
        {
            MeasurementSource.RawInput => "Fuente: Raw Input (informes por segundo reales)" + device,
            MeasurementSource.XInputEstimated => "Fuente: estimado vía XInput (máx. ≈1000 Hz)" + device,
            _ => "Fuente: sin especificar" + device,
        };
    }
}

public sealed record KeyboardView(string RepeatDelay, string RepeatSpeed, string HighSpeed)
{
    public static KeyboardView Empty { get; } = new("-- ms", "-- rep/s", "--");

    public static KeyboardView From(KeyboardTelemetryInfo k) => new(
        $"{k.RepeatDelayMs} ms",
        $"{k.RepeatSpeedRate} rep/s",
        k.IsHighSpeedDetected ? "1000Hz+" : "Estándar");
}

public sealed record GamepadView(string CountText, string Details, bool IsActive)
{
    private const string LineBreak = "\n";

    public static GamepadView Empty { get; } = new(
        "0 Mandos Detectados", "Ningún mando conectado actualmente (XInput 1.4)", false);

    public static GamepadView Connected(GamepadTelemetryInfo g)
    {
        string details = JaldeZo.Ui.Peripherals.GamepadTextFormatter.FormatDetails(g);
        // The identity comes only from the controller type, since no device path is passed.
        if (XInputNote.Applies(DeviceIdentity.Parse(null, g.ControllerType), g.PollingRateHz))
        {
            details += $"{LineBreak}Aviso: Modo XInput/Xbox 360: el protocolo limita a ~1000 Hz. Para 8 kHz usa el modo HID/DInput/Switch del mando.";
        }
        return new GamepadView("1 Mando Activo", details, true);
    }
}

/// <summary>
/// Each field is preformatted text; Total is the sum of the three parts with each part defaulted
/// when its input is zero or negative.
/// </summary>
public sealed record LatencyMatrix(string Mouse, string KernelTimer, string DisplayFrame, string Total, string Consolidated)
{
    /// <summary>
    /// These placeholders are not what Compute returns for zero inputs: Compute's defaults would
    /// total 33.27 ms.
    /// </summary>
    public static LatencyMatrix Empty { get; } = new("1.00 ms", "0.50 ms", "4.17 ms", "5.67 ms", "-- ms Total");

    /// <summary>
    /// Pure total-system-latency model: mouse lag + scheduler slice (0.5/15.6ms)
    /// + display refresh. Isolated here so it's unit-testable and never duplicated
    /// inline in the update loop.
    /// </summary>
    public static LatencyMatrix Compute(double mouseLagMs, bool superBoostActive, double displayFrameMs)
    {
        // Non-positive mouse lag falls back to 1.00 ms so the total never drops below a plausible
        // floor.
        double m = mouseLagMs <= 0 ? 1.00 : mouseLagMs;
        // 0.5 ms when the boost is on, otherwise 15.6 ms; the flag alone picks it, nothing is
        // measured here.
        double k = superBoostActive ? 0.5 : 15.600;
        // Non-positive frame time falls back to 16.67 ms. Example: 1.00 + 15.60 + 16.67 gives
        // "33.27 ms".
        double d = displayFrameMs <= 0 ? 16.67 : displayFrameMs;
        double total = m + k + d;
        return new LatencyMatrix(
            Mouse: $"{m:F2} ms",
            KernelTimer: $"{k:F2} ms",
            DisplayFrame: $"{d:F2} ms",
            Total: $"{total:F2} ms",
            Consolidated: $"{total:F2} ms Total");
    }
}

/// <summary>
/// Note XInput extracted from both view-models so the detection threshold and
/// wording live in ONE place (and can be unit-tested without a running UI).
/// </summary>
public static class XInputNote
{
    /// <summary>
    /// Inclusive band around the ~1000 Hz XInput ceiling; a rate outside 800–1250 Hz shows no note.
    /// </summary>
    private const double MinHz = 800.0;
    private const double MaxHz = 1250.0;

    /// <summary>
    /// Both conditions are required: a XUSB identity alone, or a rate in band alone, never triggers
    /// the note.
    /// </summary>
    public static bool Applies(DeviceIdentity identity, double measuredHz) =>
        identity.IsXusb && measuredHz >= MinHz && measuredHz <= MaxHz;
}
