/*
 * Appends one line of current process metrics to the probe file, tagged and stamped with the
 * milliseconds since the static stopwatch started. Nothing is written while s_path is null.
 */
using System.Diagnostics;

namespace JaldeZo.Ui.Diagnostics;

public static partial class MemoryProbe
{
    private static readonly Stopwatch s_sinceStart = Stopwatch.StartNew();
    private static readonly object s_gate = new();

    // Añade una línea con las métricas actuales; un fallo de E/S no rompe la ejecución.
    private static void Append(string tag)
    {
        string? path = s_path;
        if (path is null) return;
        try
        {
            var m = ProcessMetrics.Capture();
            string line = FormatLine(s_sinceStart.ElapsedMilliseconds, tag, m.WorkingSetBytes, m.PrivateBytes,
                m.GcTotalBytes, m.GcHeapBytes, m.GcCommittedBytes, m.Threads, m.Handles, m.Gen0, m.Gen1, m.Gen2);
            // The lock serializes appends from concurrent callers so that lines never interleave,
            // while metrics are captured outside it.
            lock (s_gate)
            {
                System.IO.File.AppendAllText(path, line + System.Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
        }
    }
}
