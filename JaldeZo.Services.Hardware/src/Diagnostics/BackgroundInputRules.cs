using System.Globalization;

namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// Evaluates a host comparison: whether what a window RECEIVES limits the rate a
/// polling measurement can certify. Two separate findings may result: the comparison
/// of the foreground window with the background receiver, and whether the cursor
/// position inside or outside the window changes the rate the window receives.
/// </summary>
public static class BackgroundInputRules
{
    /// <summary>Minimum reports the window host must have received to be evaluated.</summary>
    public const long MinWindowReports = 200;
    /// <summary>
    /// Foreground time the window must reach for the comparison to be conclusive:
    /// background throttling is only fairly observable with the window in front.
    /// </summary>
    public const double MinForegroundFraction = 0.8;
    /// <summary>Background receiver running under this share of the window = limited.</summary>
    public const double BackgroundRatio = 0.5;
    /// <summary>Slower host at or above this share of the faster one = the rates agree.</summary>
    public const double SimilarRatio = 0.8;
    /// <summary>Both cursor classes must hold at least this many seconds to compare rates.</summary>
    public const int MinSecondsPerKind = 3;
    /// <summary>Cursor inside for at least this share counts as inside.</summary>
    public const double InsideThreshold = 0.8;
    /// <summary>Cursor inside for at most this share counts as outside.</summary>
    public const double OutsideThreshold = 0.2;
    /// <summary>Inside rate this many times the outside rate = cursor position matters.</summary>
    public const double CursorRatio = 2.0;
    /// <summary>A second counts as cursor movement at or above this report count.</summary>
    public const long MinMovementReports = 50;

    /// <summary>
    /// The host-comparison rule. Returns up to two findings; an empty array when the
    /// window host was not observable. When a message host is present, emits one of
    /// <see cref="DiagnosisCode.BackgroundInputLimited"/>,
    /// <see cref="DiagnosisCode.HostComparisonInconclusive"/>, or
    /// <see cref="DiagnosisCode.HostsAgree"/>; independently,
    /// <see cref="DiagnosisCode.CursorPositionMatters"/> from the per-second samples.
    /// </summary>
    public static IReadOnlyList<DiagnosisFinding> Evaluate(HostComparisonInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var window = input.Window;
        // Both a missing window host and one under 200 reports yield no findings at all, not even
        // the cursor check, since neither rule has a trustworthy window rate to work from.
        if (window is null || window.Reports < MinWindowReports) return [];

        var findings = new List<DiagnosisFinding>();
        // Without a message host the comparison is skipped but the cursor rule still runs; the two
        // findings are independent.
        var comparison = input.Message is { } message
            ? CompareHosts(window, message, input.ForegroundFraction) : null;
        if (comparison is not null) findings.Add(comparison);

        var cursor = CursorPosition(input.Seconds);
        if (cursor is not null) findings.Add(cursor);
        return findings;
    }

    private static DiagnosisFinding? CompareHosts(
        HostRunSummary window, HostRunSummary message, double foreground)
    {
        // A zero or negative window rate would make every ratio test degenerate, so no comparison
        // finding is produced.
        if (window.SustainedHz <= 0) return null;
        // Example: a window at 1000 Hz and a receiver at 400 Hz is limited (400 < 500); at 500 Hz
        // it is not, because the test is strict.
        var limited = message.SustainedHz < BackgroundRatio * window.SustainedHz;
        // A low receiver rate only counts as background throttling when the window was foreground
        // at least 80% of the run; otherwise it is reported as inconclusive.
        if (limited && foreground < MinForegroundFraction)
            return Inconclusive(window, message, foreground);
        if (limited) return BackgroundLimited(window, message);
        // Symmetric check: 1000 Hz against 850 Hz agrees (850 ≥ 800), while 1000 against 700 falls
        // between the two thresholds and yields no finding.
        var similar = Math.Min(window.SustainedHz, message.SustainedHz)
            >= SimilarRatio * Math.Max(window.SustainedHz, message.SustainedHz);
        return similar ? HostsAgree(window, message) : null;
    }

    private static DiagnosisFinding Inconclusive(
        HostRunSummary window, HostRunSummary message, double foreground) => new(
        DiagnosisCode.HostComparisonInconclusive,
        Text($"Comparación no concluyente: el receptor en segundo plano midió {message.SustainedHz:F0} Hz frente a {window.SustainedHz:F0} Hz de la ventana, ") +
        Text($"pero la ventana solo estuvo en primer plano el {foreground * 100:F0} % del tiempo (mínimo {MinForegroundFraction * 100:F0} %). ") +
        "Haz clic en la ventana de la sonda y repite sin cambiar de ventana.");

    private static DiagnosisFinding BackgroundLimited(
        HostRunSummary window, HostRunSummary message) => new(
        DiagnosisCode.BackgroundInputLimited,
        Text($"WINDOWS LIMITA LA ENTRADA EN SEGUNDO PLANO: una ventana propia en primer plano recibe {window.SustainedHz:F0} Hz, ") +
        Text($"el receptor en segundo plano solo {message.SustainedHz:F0} Hz. ") +
        "La medición de tasa de sondeo solo es fiable con una ventana propia en primer plano");

    private static DiagnosisFinding HostsAgree(
        HostRunSummary window, HostRunSummary message) => new(
        DiagnosisCode.HostsAgree,
        Text($"Ambos anfitriones miden parecido (ventana en primer plano {window.SustainedHz:F0} Hz, receptor en segundo plano {message.SustainedHz:F0} Hz): ") +
        "la limitación observada no es de segundo plano; siguen valiendo las demás reglas del veredicto.");

    private static DiagnosisFinding? CursorPosition(IReadOnlyList<HostSecond> seconds)
    {
        // Seconds with an inside share between 0.2 and 0.8, or with too little movement, belong to
        // neither class and are ignored.
        var inside = seconds.Where(s => s.Inside >= InsideThreshold && HasMovement(s)).ToList();
        var outside = seconds.Where(s => s.Inside <= OutsideThreshold && HasMovement(s)).ToList();
        // At least three moving seconds in each class are needed; fewer gives no cursor finding.
        if (inside.Count < MinSecondsPerKind || outside.Count < MinSecondsPerKind) return null;
        var insideRate = inside.Average(s => (double)s.WindowReports);
        var outsideRate = outside.Average(s => (double)s.WindowReports);
        // Example: an inside mean of 600 reports/s against an outside mean of 250 matters (600 ≥
        // 500); an inside mean of zero never does, even when the outside mean is also zero.
        if (insideRate <= 0 || insideRate < CursorRatio * outsideRate) return null;
        return new DiagnosisFinding(
            DiagnosisCode.CursorPositionMatters,
            Text($"La posición del cursor importa, no solo el primer plano: la ventana recibió {insideRate:F0} informes/s con el cursor dentro ") +
            Text($"({inside.Count} s) frente a {outsideRate:F0} informes/s con el cursor fuera ({outside.Count} s). ") +
            "Mide siempre con el cursor dentro de la ventana.");
    }

    private static bool HasMovement(HostSecond s) =>
        (s.ReferenceReports ?? s.WindowReports) >= MinMovementReports;

    /// <summary>
    /// Invariant culture keeps decimal points and digit grouping stable regardless of the user's
    /// locale.
    /// </summary>
    private static string Text(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
