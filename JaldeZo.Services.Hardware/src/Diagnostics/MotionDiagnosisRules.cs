/*
 * Chooses at most one motion-based rate finding for a device by checking its motion pattern,
 * sustained rate and the declared rate in a fixed order. An unknown pattern gives no finding, and
 * an absolute pattern is reported before any rate is considered. A missing declared rate gives an
 * informative count summary. A device that reaches 90 % of the declared rate gives no finding;
 * otherwise the pattern chooses between insufficient movement, low device rate and ambiguous. The
 * message helpers add count statistics, optional DPI conversion to cm/s and the capture's
 * batch-gap timing.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// The device-RATE findings (ABSOLUTA / INSUFICIENTE / BAJA / AMBIGUO), computed by
/// pure rules. They read the device's motion pattern and count statistics
/// against the declared rate.
/// </summary>
internal static class MotionDiagnosisRules
{
    private const double CentimetresPerInch = 2.54;

    /// <summary>Native motion findings only; outcomes without a finding yield <c>null</c>.</summary>
    public static DiagnosisFinding? Evaluate(DiagnosisInput input)
    {
        var device = input.Device;
        var motion = device.Motion;
        var pattern = motion.Pattern;
        if (pattern is MotionPattern.Unknown)
        {
            return null;
        }
        // Absolute coordinates are not motion counts, so this check comes before any rate
        // comparison and before the declared rate is needed.
        if (pattern is MotionPattern.Absolute)
        {
            return new DiagnosisFinding(DiagnosisCode.AbsolutePosition, AbsoluteText());
        }
        // Without --expect there is no threshold to compare against, so only a count description
        // is returned.
        if (input.ExpectedHz is not { } expected)
        {
            return new DiagnosisFinding(DiagnosisCode.Informative, WithoutExpectText(motion));
        }
        // This is sustained ≥ 90 % of the declared rate, written without division. For example,
        // with 8000 Hz declared the threshold is 7200: a sustained 7200 Hz returns no finding,
        // 7199 Hz falls through to the pattern check.
        if (device.Sustained1sHz * 10 >= expected * 9)
        {
            return null; // reaches the stated rate
        }
        // Any pattern other than SlowMovement or LowPollingRate falls into the ambiguous finding.
        return pattern switch
        {
            MotionPattern.SlowMovement => new DiagnosisFinding(DiagnosisCode.MotionInsufficient, InsufficientText(input, expected)),
            MotionPattern.LowPollingRate => new DiagnosisFinding(DiagnosisCode.DeviceLowRate, LowRateText(input)),
            _ => new DiagnosisFinding(DiagnosisCode.MotionAmbiguous, AmbiguousText(motion)),
        };
    }

    private static string AbsoluteText()
        => "El ratón reporta posición absoluta (escritorio remoto, tableta o ratón virtual): sus coordenadas no son cuentas de movimiento, así que no se puede medir la tasa de sondeo con este método. Mide con el ratón físico en local.";

    private static string WithoutExpectText(MotionCountsInfo m)
        => $"Sin tasa declarada no se interpreta la tasa, pero hay {m.MeanCountsPerReport:F2} cuentas por informe de media "
           + $"(mediana ≈ {m.MedianCountsPerReport:F1}; {m.OneCountFraction * 100:F0} % de los informes con 1 cuenta). "
           + "≈1 cuenta por informe indica que el ratón informa al ritmo de tu movimiento; varias cuentas por informe, sondeo bajo. Indica --expect <Hz> para el veredicto.";

    private static string InsufficientText(DiagnosisInput input, double expected)
    {
        var m = input.Device.Motion;
        return "MOVIMIENTO INSUFICIENTE: el ratón envía un informe por cada cuenta "
               + $"({m.MeanCountsPerReport:F2} cuentas por informe de media, "
               + $"{m.OneCountFraction * 100:F0} % con 1 sola cuenta); "
               + "el ratón entrega informes tan rápido como te mueves. "
               + $"Para {expected:F0} Hz necesitas ≥ "
               + $"{expected:F0} cuentas/s ({NeededSpeed(input.Dpi, expected)}). "
               + ObservedSpeed(m, input.Dpi) + " Mueve más rápido y continuo (círculos amplios) o sube los DPI en Synapse (más DPI = más cuentas por cm = más informes a igual velocidad).";
    }

    /// <summary>
    /// Only a positive DPI converts counts/s to cm/s. A null or zero DPI gives a hint to pass --dpi
    /// instead.
    /// </summary>
    private static string NeededSpeed(double? dpi, double expected)
        => dpi is > 0 and var d
            ? $"a {d:F0} DPI ≈ {MotionCountsInfo.CountsToCmPerSecond(expected, d):F1} cm/s"
            : "pasa --dpi <n> para convertirlo a cm/s";

    private static string ObservedSpeed(MotionCountsInfo m, double? dpi)
        => dpi is > 0 and var d
            ? $"Tu movimiento medido: pico de {m.CountsPerSecondPeak:F0} cuentas/s ≈ {MotionCountsInfo.CountsToCmPerSecond(m.CountsPerSecondPeak, d):F1} cm/s a {d:F0} DPI."
            : $"Tu movimiento medido: pico de {m.CountsPerSecondPeak:F0} cuentas/s.";

    private static string LowRateText(DiagnosisInput input)
    {
        var m = input.Device.Motion;
        var gap = input.Capture.BatchGapUs;
        // The rate is estimated as one million divided by the mean gap in microseconds; for
        // example, a mean gap of 1000 µs gives ~1000 Hz. The gap comes from the whole capture, not
        // just this device. With no gaps or a zero mean it falls back to the sustained rate, which
        // avoids dividing by zero.
        var rate = gap.Count > 0 && gap.MeanUs > 0
            ? $"~{1_000_000 / gap.MeanUs:F0} Hz del hueco medio"
            : $"~{input.Device.Sustained1sHz:F0} Hz del pico sostenido";
        return "EL DISPOSITIVO ENTREGA A BAJA TASA: cada informe agrupa varias cuentas "
               + $"({m.MeanCountsPerReport:F1} de media), lo que indica sondeo real bajo ({rate}): revisa el perfil de sondeo "
               + "en Synapse, el modo del dongle/cable, USB y ahorro de energía.";
    }

    private static string AmbiguousText(MotionCountsInfo m)
        => $"Resultado ambiguo: {m.MeanCountsPerReport:F2} cuentas por informe de media no permite distinguir entre movimiento "
           + "lento y sondeo bajo; repite moviendo más rápido y continuo (y, si puedes, con más DPI) para decidir.";
}
