/*
 * Measures mouse polling from the command line: options are parsed, then help, a device list or a
 * measurement is produced, and the listed Win32, I/O and access errors become exit code 1. A
 * single host measures in this process. With both hosts, the visible window measures here while a
 * copy of this program runs the message-only receiver as a child process writing a temporary CSV.
 * The two runs are then read back, aligned by second and compared.
 */
using System.ComponentModel;
using System.Diagnostics;
using JaldeZo.Services.Hardware;
using JaldeZo.Services.Hardware.Diagnostics;

namespace JaldeZo.PollingProbe;

/// <summary>
/// JaldeZo.PollingProbe: mide la tasa de sondeo del ratón con Raw Input desde la línea de
/// órdenes (uso en <see cref="ProbeOptionsParser.Usage"/>). Devuelve 0 si todo fue bien y 1 ante
/// argumentos no válidos o un error.
/// </summary>
public static class Program
{
    /// <summary>
    /// Extra time the child gets beyond the measurement before it is killed; with 10 seconds the
    /// wait is at most 40 s.
    /// </summary>
    private const int ChildGraceSeconds = 30;

    public static int Main(string[] args) => Run(args, Console.Out, Console.Error);

    internal static int Run(string[] args, TextWriter output, TextWriter error)
    {
        var parsed = ProbeOptionsParser.Parse(args);
        // A failed parse leaves Options null and carries the text for the error writer.
        if (parsed.Options is not { } options)
        {
            error.WriteLine(parsed.Error);
            return 1;
        }

        if (options.ShowHelp)
        {
            output.WriteLine(ProbeOptionsParser.Usage);
            return 0;
        }

        try
        {
            if (options.ListDevices)
            {
                ProbeMeasurement.WriteLines(output, RawDeviceListFormatter.Format(Win32RawDeviceLister.List()));
                return 0;
            }

            return options.EffectiveHost == ProbeHost.Both ? RunBoth(options, output, error) : RunSingle(options, output, error);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or DllNotFoundException
                                       or EntryPointNotFoundException or IOException or UnauthorizedAccessException)
        {
            error.WriteLine("Error: " + ex.Message);
            return 1;
        }
    }

    private static int RunSingle(ProbeOptions options, TextWriter output, TextWriter error)
    {
        var run = ProbeMeasurement.Run(options, options.EffectiveHost, output, error);
        // The registration failure has already been written to the error writer by the
        // measurement.
        if (!run.Registered) return 1;
        if (options.CsvPath is { } path) File.WriteAllLines(path, [DiagnosticReportFormatter.CsvHeader, .. run.CsvRows]);
        return 0;
    }

    /// <summary>
    /// The visible window measures here while the background receiver runs as a child process
    /// (Raw Input allows one window per device class and process); the two are then compared.
    /// </summary>
    private static int RunBoth(ProbeOptions options, TextWriter output, TextWriter error)
    {
        // A new GUID per run keeps separate runs from sharing one temporary CSV.
        var childCsv = Path.Combine(Path.GetTempPath(), $"jaldezo-probe-{Guid.NewGuid():N}.csv");
        using var child = StartChild(ChildProbeArguments.Build(options, childCsv));
        // Reading starts before the measurement, so the child's output pipe is drained while both
        // run.
        var childOutput = child.StandardOutput.ReadToEndAsync();
        var run = ProbeMeasurement.Run(options, ProbeHost.Window, output, error);
        if (!child.WaitForExit(TimeSpan.FromSeconds(options.Seconds + ChildGraceSeconds))) child.Kill();
        output.WriteLine();
        output.WriteLine("=== Receptor en segundo plano (proceso hijo, --host message) ===");
        // Result waits until the child's output stream ends. The child's output is printed even
        // when the window failed to register.
        output.Write(childOutput.Result);
        if (!run.Registered) return 1;

        string[] childLines = File.Exists(childCsv) ? File.ReadAllLines(childCsv) : [];
        if (File.Exists(childCsv)) File.Delete(childCsv);
        var window = ProbeCsv.ReadHostRun([DiagnosticReportFormatter.CsvHeader, .. run.CsvRows]);
        var message = ProbeCsv.ReadHostRun(childLines);
        // Seconds follow the window's context. A second with no child row keeps null message
        // reports, so it differs from one with zero reports, and a null fraction counts as 0.
        var seconds = run.Context.OrderBy(c => c.Key).Select(c => new HostSecond(
            c.Key,
            window.MouseReportsBySecond.GetValueOrDefault(c.Key),
            c.Value.Foreground ?? 0,
            c.Value.Inside ?? 0,
            message.MouseReportsBySecond.TryGetValue(c.Key, out var reports) ? reports : null)).ToList();
        // With no measured seconds the average foreground fraction is 0.
        var foreground = seconds.Count > 0 ? seconds.Average(s => s.Foreground) : 0;
        ProbeMeasurement.WriteLines(output, DiagnosticReportFormatter.FormatHostComparison(
            BackgroundInputRules.Evaluate(new HostComparisonInput(window.Summary, message.Summary, foreground, seconds))));

        if (options.CsvPath is { } path)
        {
            // Child rows take the window's context for the same second. Skip(1) drops the child's
            // header so the file holds one header.
            var childRows = ProbeCsv.Relabel(childLines, "message", s => run.Context.GetValueOrDefault(s)).Skip(1);
            File.WriteAllLines(path, [DiagnosticReportFormatter.CsvHeader, .. run.CsvRows, .. childRows]);
        }
        return 0;
    }

    private static Process StartChild(IReadOnlyList<string> arguments)
    {
        // A null path throws InvalidOperationException, which Run turns into exit code 1.
        var self = Environment.ProcessPath ?? throw new InvalidOperationException("No se conoce la ruta de la sonda para lanzar el receptor hijo.");
        var start = new ProcessStartInfo(self) { UseShellExecute = false, RedirectStandardOutput = true };
        // Started as "dotnet JaldeZo.PollingProbe.dll", the process is the host, so the assembly goes first.
        if (Path.GetFileNameWithoutExtension(self).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
        // ArgumentList passes each argument separately, so values with spaces need no manual
        // quoting.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start) ?? throw new InvalidOperationException("No se pudo iniciar el receptor hijo de la sonda.");
    }
}
