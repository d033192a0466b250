using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// The pure diagnosis rules of <c>probe poll-diagnose</c>: given everything
/// one capture run measured, turn it into a verdict. No Raw Input, devices or
/// hardware — it only reads the summaries, so every rule is unit-testable with
/// synthetic input.
/// </summary>
public static class PollingDiagnosisEngine
{
    /// <summary>
    /// The peak magnitude declared as "expected" must be reached on average:
    /// peak_1s ≥ 90 % of the declared rate.
    /// </summary>
    public const double ExpectedFraction = 0.9;

    /// <summary>
    /// A batch drain time at or above this fraction of the mean hole between
    /// batches means the consumer thread is about to drop batches.
    /// </summary>
    public const double ProcessNearGapRatio = 0.8;

    /// <summary>
    /// "~1 kHz delivery" signature: the average mouse batch is at most this big…
    /// </summary>
    public const double MaxBatchForOneKilohertz = 1.5;

    /// <summary>
    /// …the mean hole between batches lies inside this band (µs)…
    /// </summary>
    public const double MinGapOneKilohertzUs = 700.0;
    /// <summary>See <see cref="MinGapOneKilohertzUs"/>.</summary>
    public const double MaxGapOneKilohertzUs = 1500.0;

    /// <summary>
    /// …and the peak 1 s window of the whole capture delivered [850, 1150]
    /// mouse reports.
    /// </summary>
    public const double MinPeakOneKilohertz = 850.0;
    /// <summary>See <see cref="MinPeakOneKilohertz"/>.</summary>
    public const double MaxPeakOneKilohertz = 1150.0;

    /// <summary>
    /// "Above 1 kHz available" check: an expected rate at or under this does
    /// not involve the suspicion of the ~1 kHz limit.
    /// </summary>
    public const double OneKilohertzCeiling = 1200.0;

    /// <summary>
    /// A device whose reports are at least this share of the capture-wide
    /// motion total is dominant enough for batch-based rules (1 kHz, "no
    /// reports of its own", queue hypothesis) to say something about IT rather
    /// than about everything the system delivered.
    /// </summary>
    public const double MinDeviceShareOfCapture = 0.8;

    /// <summary>Runs the verdict for one device's summary.</summary>
    /// <param name="input">The device plus the capture-wide measurements.</param>
    /// <returns>The ordered findings, conclusions after evidence.</returns>
    public static DiagnosisVerdict Evaluate(DiagnosisInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        DevicePollingInfo device = input.Device;
        // A device with no reports gets only the NoData finding, so every later rule may assume at
        // least one report from it.
        if (device.TotalReports <= 0L)
        {
            return Verdict(new DiagnosisFinding(
                DiagnosisCode.NoData,
                "No se recibió ningún informe de este dispositivo: muévelo (ratón) o usa los sticks/botones (mando) durante la prueba."));
        }

        // Any kind other than Gamepad is judged by the mouse rules.
        return device.Kind == PollingDeviceKind.Gamepad
            ? EvaluateGamepad(device)
            : EvaluateMouse(input);
    }

    private static DiagnosisVerdict Verdict(params DiagnosisFinding?[] findings)
    {
        // Rules that do not apply return null; they are dropped here, so the argument order
        // becomes the order of the findings.
        return new DiagnosisVerdict(findings.Where(f => f is not null).Select(f => f!).ToList());
    }

    private static DiagnosisVerdict EvaluateGamepad(DevicePollingInfo device)
    {
        DeviceIdentity identity = device.Identity;
        // An XUSB device gets only the protocol-limit finding; its measured rates are not
        // reported.
        if (identity.IsXusb)
        {
            return Verdict(new DiagnosisFinding(
                DiagnosisCode.XInputProtocolLimit,
                $"{device.ShortName} ({identity.VidPidText}) es un dispositivo XUSB/XInput. "
                + "En modo XInput/Xbox 360 el protocolo USB limita a ~1000 Hz; para aprovechar 8 kHz el mando debe "
                + "estar en modo HID/DInput/Switch (según el fabricante)."));
        }

        return Verdict(new DiagnosisFinding(
            DiagnosisCode.Informative,
            $"Mando {device.ShortName} ({identity.VidPidText}): pico {device.PeakHz:F0} Hz, media {device.AverageHz:F0} Hz "
            + "(Raw Input HID)."));
    }

    private static DiagnosisVerdict EvaluateMouse(DiagnosisInput input)
    {
        // Peers is optional. Without it, the secondary-interface check and the multi-interface
        // rule are skipped.
        if (input.Peers is not null)
        {
            DevicePollingInfo? top = TopMouseOf(input.Peers);
            // When a busier mouse interface exists among the peers, this one gets a single note
            // and no capture or expectation findings. A device with the same Id as the top one
            // counts as the top one.
            if (top is not null && top.Id != input.Device.Id)
            {
                return Verdict(SecondaryInterfaceNote(input.Device, top));
            }
        }

        // The batch and per-second counters are capture-wide: they only speak
        // for this device when it supplies most of the motion reports.
        bool dominant = IsDominant(input.Device, input.Capture);

        // Evidence about the capture (losses, overload, interfaces) comes before the rate
        // conclusions. Expectation always yields a finding, so a mouse with reports never gets an
        // empty verdict.
        return Verdict(
            BufferLoss(input.Capture),
            ThreadOverload(input.Capture),
            input.Peers is null ? null : MultiInterfaceRule.Evaluate(input.Peers),
            dominant ? DeliveryAround1kHz(input.Capture, input.ExpectedHz) : null,
            dominant ? null : SharedCaptureNote(input),
            dominant ? MotionDiagnosisRules.Evaluate(input) : null,
            Expectation(input));
    }

    private static DevicePollingInfo? TopMouseOf(IReadOnlyList<DevicePollingInfo> peers)
    {
        return DeviceBreakdownFormatter.OrderByReports(
            peers.Where(d => d.Kind == PollingDeviceKind.Mouse))
            .FirstOrDefault();
    }

    private static DiagnosisFinding? SecondaryInterfaceNote(DevicePollingInfo device, DevicePollingInfo top)
    {
        return new DiagnosisFinding(
            DiagnosisCode.Informative,
            $"Esta interfaz es secundaria ({device.TotalReports:N0} informes frente a {top.TotalReports:N0} de la "
            + $"interfaz dominante {DeviceBreakdownFormatter.Label(top)}): el diagnóstico completo (captura, ~1 kHz, "
            + "cuentas por informe) se evalúa sobre la dominante.");
    }

    private static bool IsDominant(DevicePollingInfo device, RawInputCaptureDiagnostics capture)
    {
        // A capture without any motion report counts as dominated by this device.
        return capture.MotionReports <= 0L
            || device.TotalReports >= MinDeviceShareOfCapture * capture.MotionReports;
    }

    private static DiagnosisFinding? SharedCaptureNote(DiagnosisInput input)
    {
        // The device's own share of the motion reports. For
        // example, 1,500 of 10,000 motion reports prints 15 %.
        double devicePercent = input.Capture.MotionReports > 0L
            ? 100.0 * input.Device.TotalReports / input.Capture.MotionReports
            : 0.0;
        return new DiagnosisFinding(
            DiagnosisCode.Informative,
            $"Los contadores de captura (lotes, huecos) son globales y otros dispositivos aportan la mayor parte de los informes "
            + $"(el ratón solo el {devicePercent:F0} %): no se aplica la regla del ~1 kHz. Desconecta o deja quieto el mando para un diagnóstico limpio.");
    }

    private static DiagnosisFinding? BufferLoss(RawInputCaptureDiagnostics capture)
    {
        // With no read errors this finding is absent; a zero or negative count is treated the same
        // way.
        if (capture.ErrorCount <= 0L)
        {
            return null;
        }

        return new DiagnosisFinding(
            DiagnosisCode.BufferLoss,
            $"Pérdidas por tamaño de buffer en nuestra captura: {capture.ErrorCount} error(es) de lectura Raw Input "
            + $"({capture.InsufficientBufferErrors} ERROR_INSUFFICIENT_BUFFER, {capture.OtherErrors} otros; último código Win32 "
            + $"{capture.LastErrorCode}; 122 = buffer insuficiente). Los informes afectados no se han contado: la tasa medida es un mínimo.");
    }

    private static DiagnosisFinding? ThreadOverload(RawInputCaptureDiagnostics capture)
    {
        // The count and mean guards keep an empty or zero-gap histogram from triggering this
        // finding. Example: a mean gap of 125 µs triggers it at a p99 of 100 µs or more.
        if (capture.BatchGapUs.Count > 0
            && capture.BatchGapUs.MeanUs > 0.0
            && capture.ProcessTimeUs.Count > 0
            && capture.ProcessTimeUs.P99Us >= ProcessNearGapRatio * capture.BatchGapUs.MeanUs)
        {
            return new DiagnosisFinding(
                DiagnosisCode.ThreadOverload,
                $"Nuestro hilo no da abasto: el tiempo de proceso por lote (p99 ≈ {capture.ProcessTimeUs.P99Us:F0} µs) "
                + $"se acerca al hueco medio entre lotes ({capture.BatchGapUs.MeanUs:F0} µs). Cierra programas pesados y "
                + "repite la prueba; si persiste, es un problema de planificación del hilo de captura, no del ratón.");
        }

        return null;
    }

    private static DiagnosisFinding? DeliveryAround1kHz(RawInputCaptureDiagnostics capture, double? expected)
    {
        // A declared rate at or below the ceiling already expects ~1 kHz, so
        // the rule stays silent for it.
        bool expectsAboveOneKilohertz = expected is null || expected.Value > OneKilohertzCeiling;
        bool oneBatchPerReport = capture.WmInputCount > 0 && capture.MeanBatchSize <= MaxBatchForOneKilohertz;
        bool gapAroundOneMillisecond = capture.BatchGapUs.Count > 0
            && capture.BatchGapUs.MeanUs >= MinGapOneKilohertzUs
            && capture.BatchGapUs.MeanUs <= MaxGapOneKilohertzUs;
        long peakSecond = capture.PeakSecondMotionReports;
        // All four conditions must hold together. For example, a peak of 1,000 reports/s with 1.0
        // reports per batch and a mean gap of 1,000 µs matches.
        bool peakAroundOneKilohertz = peakSecond >= MinPeakOneKilohertz && peakSecond <= MaxPeakOneKilohertz;

        if (!expectsAboveOneKilohertz || !oneBatchPerReport || !gapAroundOneMillisecond || !peakAroundOneKilohertz)
        {
            return null;
        }

        return new DiagnosisFinding(
            DiagnosisCode.DeliveryAround1kHz,
            $"El sistema/dispositivo entrega ~1 kHz: llegan informes de uno en uno cada ≈1 ms (lote medio {capture.MeanBatchSize:F1}, "
            + $"hueco medio {capture.BatchGapUs.MeanUs:F0} µs, máximo {capture.PeakSecondMotionReports} informes/s). Revisa el modo del "
            + "dispositivo (Synapse/driver), el puerto USB y el ancho de banda; no parece un límite de nuestra captura.");
    }

    private static DiagnosisFinding Expectation(DiagnosisInput input)
    {
        DevicePollingInfo device = input.Device;
        // Without --expect there is no verdict, only the measured peaks and a hint to supply a
        // rate.
        if (input.ExpectedHz is not double expected)
        {
            return new DiagnosisFinding(
                DiagnosisCode.Informative,
                $"Sin tasa declarada (--expect): pico sostenido 1 s {device.Sustained1sHz:F0} Hz, P95 {device.P95Hz:F0} Hz. "
                + "Indica --expect <Hz> (p. ej. 8000) para obtener un veredicto sobre la tasa esperada.");
        }

        // This tests Sustained1sHz ≥ 0.9 × expected in exact integer-like form. For example, 7,200
        // Hz against 8,000 declared meets it, since 72,000 ≥ 72,000. The threshold should stay in
        // step with ExpectedFraction, which is only used to print the minimum.
        if (device.Sustained1sHz * 10.0 >= expected * 9.0)
        {
            return new DiagnosisFinding(
                DiagnosisCode.MeetsExpectation,
                $"El pico sostenido de 1 s ({device.Sustained1sHz:F0} Hz) alcanza al menos el 90 % de la tasa declarada ({expected:F0} Hz): "
                + "la captura y el sistema entregan la tasa esperada.");
        }

        return new DiagnosisFinding(DiagnosisCode.BelowExpected, BelowExpectedMessage(input, expected));
    }

    /// <summary>
    /// The most actionable text of the tool: an ordered checklist of causes
    /// with concrete steps. Every recommendation is named as a hypothesis —
    /// this command never changes system or driver configuration.
    /// </summary>
    private static string BelowExpectedMessage(DiagnosisInput input, double expected)
    {
        DevicePollingInfo device = input.Device;
        return "El pico sostenido de 1 s ("
            + $"{device.Sustained1sHz:F0} Hz) no llega al 90 % de la tasa declarada ({expected:F0} Hz, "
            + $"mínimo {expected * ExpectedFraction:F0} Hz). Causas probables, de más a menos probable:\n"
            + $"  1. Movimiento insuficiente: un ratón solo envía informes mientras se mueve y a {expected:F0} Hz exige movimiento "
            + "rápido y continuo (círculos amplios durante todo el segundo; más DPI ayuda). Pico de informes con movimiento en 1 s "
            + $"medido: {input.Capture.PeakSecondMotionReports}.\n"
            + "  2. Puerto/hub USB: conecta el ratón (o su receptor) directamente a un puerto trasero de la placa base, sin hub ni puertos compartidos con otros dispositivos de mucho ancho de banda.\n"
            + "  3. " + QueueCause(input.Queue, expected) + "\n"
            + "  4. Modo de sondeo del ratón: comprueba en el software del fabricante (p. ej. Synapse) que el perfil activo "
            + $"está a {expected:F0} Hz; algunos modos inalámbricos o de ahorro lo reducen.";
    }

    private static string QueueCause(MouseQueueSettings queue, double expected)
    {
        int effective = queue.EffectiveMouclass;
        string source = queue.MouclassValue is null ? "no definido: valor por defecto de Windows" : "definido en el registro";
        // This is the time to fill the queue at the declared rate. Example: 100 entries at 8,000
        // Hz gives 12.5 ms. A zero expected rate would give infinity.
        double fillMilliseconds = effective / expected * 1000.0;
        return $"Cola de entrada del sistema: MouseDataQueueSize de mouclass = {effective} ({source}). A {expected:F0} Hz esa cola se "
            + $"llena en ≈{fillMilliseconds:F1} ms; si el sistema tarda en atenderla se pierden informes. Es solo una hipótesis: esta "
            + "herramienta NO modifica el registro. Si el movimiento es rápido y continuo y descartaste 1, 2 y 4, puedes probar a subirlo a mano (p. ej. a 300). Riesgos: "
            + "algo más de memoria de kernel y comportamiento imprevisible si el valor es absurdo; requiere reiniciar. Para revertir, borra "
            + "el valor MouseDataQueueSize (o ponlo a 100) y reinicia.";
    }

    private static string Text(string text) => text;
}
