using System.Diagnostics;
using System.Globalization;
using JaldeZo.Core.Models;
using JaldeZo.Services.Hardware;
using JaldeZo.Services.Hardware.Diagnostics;

namespace JaldeZo.PollingProbe;

/// <summary>
/// Lo que midió un anfitrión: si llegó a registrarse, sus filas CSV y, por segundo, la fracción
/// de muestras con la ventana en primer plano y con el cursor dentro (nulas en el receptor de mensajes).
/// </summary>
internal sealed record ProbeRunResult(
    bool Registered,
    IReadOnlyList<string> CsvRows,
    IReadOnlyDictionary<int, (double? Foreground, double? Inside)> Context);

/// <summary>
/// Una medición con un anfitrión: registra Raw Input en su hilo dedicado, escribe cada segundo
/// la línea de tasa (o el bloque de diagnóstico con <c>--diag</c>) y al final el resultado (o el
/// resumen con el veredicto). Con la ventana visible, Esc o cerrarla terminan antes.
/// </summary>
internal static class ProbeMeasurement
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(8);

    public static ProbeRunResult Run(ProbeOptions options, ProbeHost host, TextWriter output, TextWriter error)
    {
        var aggregator = new RawInputAggregator(new Win32RawDeviceCatalog(), Stopwatch.GetTimestamp, Stopwatch.Frequency);
        var window = host == ProbeHost.Window;
        using var thread = new DedicatedRawInputThread(aggregator, window ? RawInputHostMode.VisibleWindow : RawInputHostMode.MessageOnlySink);
        var registration = thread.Register(IntPtr.Zero);
        if (!registration.Success)
        {
            error.WriteLine($"No se pudo registrar Raw Input: {registration.Operation} (error Win32 {registration.Win32Error}).");
            return new ProbeRunResult(false, [], new Dictionary<int, (double?, double?)>());
        }

        using var stop = new CancellationTokenSource();
        thread.HostClosed += stop.Cancel;
        var accumulator = new HostContextAccumulator();
        var sampler = window ? Task.Run(() => SampleHost(thread, accumulator, stop.Token)) : Task.CompletedTask;
        var rows = new List<string>();
        var context = new Dictionary<int, (double? Foreground, double? Inside)>();
        var previous = RawInputCaptureDiagnostics.Empty;
        var clock = Stopwatch.StartNew();
        for (var second = 1; second <= options.Seconds; second++)
        {
            var wait = TimeSpan.FromSeconds(second) - clock.Elapsed;
            if (wait > TimeSpan.Zero && stop.Token.WaitHandle.WaitOne(wait)) break;
            var current = aggregator.Diagnostics.Snapshot();
            var devices = aggregator.GetDevices();
            var hostContext = window ? WindowContext(accumulator.Drain()) : HostCsvContext.Legacy;
            context[second] = (hostContext.Foreground, hostContext.Inside);
            WriteLines(output, options.Diag
                ? DiagnosticReportFormatter.FormatSecondBlock(previous, current, devices, options.Dpi, hostContext)
                : [SecondLine(second, devices)]);
            rows.AddRange(DiagnosticReportFormatter.CsvRows(second, devices, current, hostContext));
            previous = current;
        }

        stop.Cancel();
        sampler.Wait();
        thread.Unregister();
        var final = aggregator.GetDevices();
        WriteLines(output, options.Diag
            ? DiagnosticReportFormatter.FormatSummary(final, aggregator.Diagnostics.Snapshot(), MouseQueueSettings.ReadFromRegistry(), options.ExpectHz, options.Dpi)
            : FinalLines(final));
        return new ProbeRunResult(true, rows, context);
    }

    public static void WriteLines(TextWriter output, IEnumerable<string> lines)
    {
        foreach (var line in lines) output.WriteLine(line);
    }

    private static void SampleHost(DedicatedRawInputThread thread, HostContextAccumulator accumulator, CancellationToken stop)
    {
        while (!stop.WaitHandle.WaitOne(SampleInterval))
        {
            var (foreground, inside) = Win32WindowContext.Sample(thread.HostHandle);
            accumulator.Add(foreground, inside);
        }
    }

    private static HostCsvContext WindowContext(HostContextSample sample) =>
        new("window", sample.ForegroundFraction, sample.CursorInsideFraction);

    // The most recently active mouse, as the per-second line without --diag.
    private static string SecondLine(int second, IReadOnlyList<DevicePollingInfo> devices) =>
        devices.FirstOrDefault(d => d.Kind == PollingDeviceKind.Mouse) is { } mouse
            ? string.Create(CultureInfo.InvariantCulture, $"{second,4} s | {mouse.ShortName}: {mouse.CurrentHz:F0} Hz (promedio {mouse.AverageHz:F0} Hz, pico {mouse.PeakHz:F0} Hz)")
            : $"{second,4} s | sin informes del ratón: muévelo en círculos rápidos";

    private static IEnumerable<string> FinalLines(IReadOnlyList<DevicePollingInfo> devices) =>
        devices.Count == 0
            ? ["No se recibió ningún informe de ratón ni de mando HID."]
            : DeviceBreakdownFormatter.OrderByReports(devices).Select(d => string.Create(CultureInfo.InvariantCulture,
                $"Resultado {DeviceBreakdownFormatter.Label(d)}: promedio {d.AverageHz:F0} Hz, pico sostenido 1 s {d.Sustained1sHz:F0} Hz, {d.TotalReports} informes"));
}
