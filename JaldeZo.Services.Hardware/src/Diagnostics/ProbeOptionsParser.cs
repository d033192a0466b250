/*
 * Reads the probe's command-line arguments from left to right into local values and builds a
 * ProbeOptions from them, or returns an error with the usage text attached. Each option is handled
 * by a small reader that receives the loop index by ref, takes its value from the next argument
 * and returns null on success or an error message. Parsing stops at the first error. If an option
 * is given twice, the later value wins. Once the loop ends, --csv or a window or both host turns
 * diagnostics on even when --diag is absent.
 */
using System;
using System.Globalization;

namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// Parser of the diagnostic-probe command-line arguments (<c>[seconds] [--seconds N] [--diag] [--csv path.csv] [--expect Hz]
/// [--dpi n] [--host H] [--list-devices] [--help]</c>): pure logic with no host lifecycle, so it can be reused
/// and tested in isolation, returning a <see cref="ProbeParseResult"/> instead of exiting the process.
/// </summary>
public static class ProbeOptionsParser
{
    /// <summary>
    /// Inclusive upper bounds checked by the readers below; the lower bounds are 1 second and any
    /// value above zero for Hz and DPI.
    /// </summary>
    public const int DefaultSeconds = 15;
    public const int MaxSeconds = 3600;
    public const double MaxExpectHz = 32000d;
    public const double MaxDpi = 64000d;

    /// <summary>
    /// This text is added after every parse error, so the caller can print Error as it is.
    /// </summary>
    public const string Usage =
        "Uso: JaldeZo.PollingProbe [segundos] [--seconds N] [--diag] [--csv archivo.csv] [--expect Hz] [--dpi n] [--host message|window|both] [--list-devices] [--help]\n" +
        "  --seconds N      segundos a medir (1-3600, por defecto 15); un número suelto también vale\n" +
        "  --diag           añade el bloque de diagnóstico por segundo, el resumen final y el veredicto\n" +
        "  --csv archivo    guarda una fila por dispositivo y segundo (implica --diag)\n" +
        "  --expect Hz      tasa declarada del ratón (p. ej. 8000) para el veredicto\n" +
        "  --dpi n          DPI configurados en el ratón (p. ej. 800): convierte cuentas/s a cm/s en el diagnóstico\n" +
        "  --host H         message = receptor solo-mensajes en segundo plano (como la app antigua); window = ventana visible propia en primer plano\n" +
        "                   (sin INPUTSINK); both = los dos a la vez (el receptor message corre en un proceso hijo, porque Raw Input admite\n" +
        "                   una sola ventana por clase de dispositivo y proceso). Con --diag el valor por defecto es both. window y both implican --diag\n" +
        "  --list-devices   solo lista los dispositivos Raw Input presentes (tipo, ruta, VID/PID, interfaz, producto) y sale; no mide";

    /// <summary>
    /// Worked example: ["30", "--host", "both"] sets seconds to 30 as a positional value and host
    /// to Both. That host then forces Diag to true, so EffectiveHost is Both. An empty args array
    /// gives 15 seconds, no diagnostics and a null Host.
    /// </summary>
    public static ProbeParseResult Parse(string[] args)
    {
        var seconds = DefaultSeconds;
        var diag = false;
        var help = false;
        var list = false;
        string? csv = null;
        double? expect = null;
        double? dpi = null;
        ProbeHost? host = null;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            string? error;
            switch (arg)
            {
                case "--diag":
                    // Apply only wraps a flag assignment so that every switch arm produces an
                    // error value the same way. --help does not stop parsing, so a later bad
                    // argument still produces an error.
                    error = Apply(() => diag = true);
                    break;
                case "--list-devices":
                    error = Apply(() => list = true);
                    break;
                case "--help":
                case "-h":
                case "/?":
                    error = Apply(() => help = true);
                    break;
                case "--seconds":
                    error = ReadSeconds(args, ref i, ref seconds);
                    break;
                case "--csv":
                    error = ReadCsv(args, ref i, ref csv);
                    break;
                case "--expect":
                    error = ReadExpect(args, ref i, ref expect);
                    break;
                case "--dpi":
                    error = ReadDpi(args, ref i, ref dpi);
                    break;
                case "--host":
                    error = ReadHost(args, ref i, ref host);
                    break;
                default:
                    // Any argument that starts with a digit is taken as the duration. "5x" reaches
                    // ParseSeconds and fails there, while "-5" does not start with a digit and is
                    // reported as an unknown argument.
                    error = IsPositionalSeconds(arg) ? ParseSeconds(arg, ref seconds) : $"Argumento desconocido: {arg}";
                    break;
            }

            if (error is not null)
            {
                // Options is null whenever Error is set, and no argument after the failing one is
                // examined.
                return new ProbeParseResult(null, $"{error}\n{Usage}");
            }
        }

        var needsHost = host is ProbeHost.Window or ProbeHost.Both;
        // Only Window and Both force diagnostics; an explicit Message host leaves Diag as the user
        // set it.
        var withDiag = diag || csv is not null || needsHost;
        return new ProbeParseResult(new ProbeOptions(seconds, withDiag, csv, expect, help, dpi, list, host), null);
    }

    private static string? ReadHost(string[] args, ref int i, ref ProbeHost? host)
    {
        // This check runs before ++i, so a trailing --host reports a missing value instead of
        // reading past the end of the array.
        if (i + 1 >= args.Length)
        {
            return "Falta el valor de --host (message, window o both).";
        }

        var raw = args[++i];
        // Enum.TryParse also accepts numeric strings such as "2", so the digit-first test limits
        // input to the names. An empty string fails TryParse first, which keeps raw[0] in range.
        if (Enum.TryParse(raw, ignoreCase: true, out ProbeHost value)
            && Enum.IsDefined(value)
            && !char.IsAsciiDigit(raw[0]))
        {
            host = value;
            return null;
        }

        return $"Valor de --host no válido ({raw}): usa message, window o both.";
    }

    private static string? Apply(Action action)
    {
        action();
        return null;
    }

    private static bool IsPositionalSeconds(string arg) => arg.Length > 0 && char.IsAsciiDigit(arg[0]);

    private static string? ReadSeconds(string[] args, ref int i, ref int seconds)
    {
        if (i + 1 >= args.Length)
        {
            return "Falta el valor de --seconds.";
        }

        return ParseSeconds(args[++i], ref seconds);
    }

    private static string? ParseSeconds(string text, ref int seconds)
    {
        // NumberStyles.None rejects signs, whitespace and thousands separators, so "+5" and
        // "1,000" fail. Accepted values run from 1 to 3600.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value is >= 1 and <= MaxSeconds)
        {
            seconds = value;
            return null;
        }

        return $"Segundos no válidos ({text}): usa un entero de 1 a {MaxSeconds}.";
    }

    private static string? ReadCsv(string[] args, ref int i, ref string? csv)
    {
        // Only a missing or blank value is rejected here. Any other next argument, even "--diag",
        // is taken as the file path.
        if (i + 1 >= args.Length || string.IsNullOrWhiteSpace(args[i + 1]))
        {
            return "Falta el archivo de --csv.";
        }

        csv = args[++i];
        return null;
    }

    private static string? ReadDpi(string[] args, ref int i, ref double? dpi)
    {
        if (i + 1 >= args.Length)
        {
            return "Falta el valor de --dpi.";
        }

        var raw = args[++i];
        // NumberStyles.Float with the invariant culture reads "1e3" as 1000 and accepts only "."
        // as the decimal point. "NaN" parses but fails value > 0, and infinity fails the upper
        // bound.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 && value <= MaxDpi)
        {
            dpi = value;
            return null;
        }

        return $"DPI --dpi no válidos ({raw}): usa un número mayor que 0 y hasta {MaxDpi:F0}.";
    }

    private static string? ReadExpect(string[] args, ref int i, ref double? expect)
    {
        if (i + 1 >= args.Length)
        {
            return "Falta el valor de --expect.";
        }

        var raw = args[++i];
        // Uses the same parsing and range pattern as ReadDpi, with MaxExpectHz (32000) as the
        // upper limit.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 && value <= MaxExpectHz)
        {
            expect = value;
            return null;
        }

        return $"Tasa --expect no válida ({raw}): usa un número de Hz mayor que 0 y hasta {MaxExpectHz:F0}.";
    }
}
