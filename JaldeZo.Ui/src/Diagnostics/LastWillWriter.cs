/*
 * Builds a plain-text crash report, writes it to a new timestamped file in the diagnostics
 * directory, then deletes the oldest reports beyond the retention count. Write claims the
 * in-flight flag, has Build gather the header, thread, metrics, OS, abbreviated exception and
 * action snapshot, caps the text with Truncate, writes it through to disk and runs Prune. An I/O,
 * access, argument or unsupported-path failure makes Write return null instead of a path.
 */
using System.IO;
using System.Threading;

namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Informe de última voluntad: escribe a disco una fotografía del proceso — versión, hora,
/// tipo, hilo, métricas del proceso, SO, la excepción con la pila abreviada (primeras 30 y
/// últimas 10 líneas) y las últimas acciones —. Un informe en vuelo a la vez, tope de 24.000
/// caracteres, escritura write-through y retención de los más recientes.
/// </summary>
public sealed class LastWillWriter : ILastWillWriter
{
    /// <summary>Tope del informe a disco.</summary>
    public const int MaxChars = 24_000;

    private const int HeadStackLines = 30;
    private const int TailStackLines = 10;

    private readonly string _directory;
    private readonly ActionTrail _trail;
    private readonly Func<DateTime> _now;
    private readonly Func<ProcessMetricsSnapshot> _metrics;
    private readonly int _maxFiles;
    /// <summary>
    /// 0 when idle and 1 while a report is being written; changed only through Interlocked and
    /// Volatile.
    /// </summary>
    private int _writing;

    public LastWillWriter(
        string directory,
        ActionTrail trail,
        Func<DateTime>? now = null,
        Func<ProcessMetricsSnapshot>? metrics = null,
        int maxFiles = 5)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _trail = trail ?? throw new ArgumentNullException(nameof(trail));
        _now = now ?? (() => DateTime.Now);
        _metrics = metrics ?? ProcessMetrics.Capture;
        _maxFiles = Math.Max(1, maxFiles);
    }

    public string? Write(string kind, Exception? exception, string? note = null)
    {
        // A concurrent caller does not wait: if the flag is already 1, it gets null and writes no
        // report.
        if (Interlocked.CompareExchange(ref _writing, 1, 0) != 0) return null; // uno en vuelo
        try
        {
            DateTime now = _now();
            // With this timestamp format, ordinal name order matches chronological order, which
            // Prune relies on.
            string path = Path.Combine(_directory, DiagnosticsPaths.ReportPrefix + now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            string text = Truncate(Build(kind, exception, note, now));
            Directory.CreateDirectory(_directory);
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            // Flush(true) pushes the bytes past the OS cache before Prune runs and the path is
            // returned.
            stream.Flush(true);
            stream.Dispose();
            Prune();
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
        finally
        {
            // Runs on every exit, including exceptions outside the filter, so a failed write does
            // not block later reports.
            Volatile.Write(ref _writing, 0);
        }
    }

    internal string Build(string kind, Exception? exception, string? note, DateTime now)
    {
        Thread thread = Thread.CurrentThread;
        var sb = new System.Text.StringBuilder(4096);
        sb.AppendLine("JaldeZo - informe de última voluntad");
        sb.Append("Versión: ").AppendLine(AppInfo.VersionText);
        sb.Append("Fecha: ").AppendLine(now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        sb.Append("Tipo: ").AppendLine(kind);
        if (!string.IsNullOrWhiteSpace(note)) sb.Append("Nota: ").AppendLine(note);
        sb.Append("Hilo: id=").Append(thread.ManagedThreadId)
          .Append(" nombre=").Append(thread.Name ?? "(sin nombre)")
          .Append(" segundoPlano=").Append(thread.IsBackground)
          .Append(" pool=").AppendLine(thread.IsThreadPoolThread.ToString());
        sb.Append("Proceso: ").AppendLine(_metrics().ToLine());
        sb.Append("SO: ").Append(Environment.OSVersion.VersionString)
          .Append(" x64=").AppendLine(Environment.Is64BitProcess.ToString());
        sb.AppendLine();
        sb.AppendLine("Excepción:");
        sb.AppendLine(exception is null ? "(ninguna)" : AbbreviateStack(exception.ToString()));
        sb.AppendLine();
        sb.AppendLine("Últimas acciones (antiguas primero):");
        // Snapshot takes the trail's lock, so this waits for any Record in progress rather than
        // giving up.
        foreach (string entry in _trail.Snapshot()) sb.AppendLine(entry);
        return sb.ToString();
    }

    internal static string AbbreviateStack(string text)
    {
        string[] lines = text.Split('\n');
        // Example: 100 lines give the first 30, a marker counting 60 omitted lines, then the last
        // 10. Text with 40 lines or fewer comes back unchanged. Any '\r' stays on its line, and
        // Join restores the '\n' separators.
        if (lines.Length <= HeadStackLines + TailStackLines) return text;
        int cut = lines.Length - HeadStackLines - TailStackLines;
        return string.Join('\n', lines.Take(HeadStackLines))
               + $"\n   ... ({cut} líneas omitidas) ...\n"
               + string.Join('\n', lines.Skip(lines.Length - TailStackLines));
    }

    /// <summary>
    /// Cut text keeps MaxChars characters plus the marker, so the written text can slightly exceed
    /// the cap.
    /// </summary>
    private static string Truncate(string text)
        => text.Length <= MaxChars ? text : text[..MaxChars] + "\n[recortado]";

    private void Prune()
    {
        // Sorted newest first; Skip leaves only the older files for deletion. With maxFiles 5 and
        // seven reports, the two oldest are removed. A file that cannot be deleted stays in place,
        // and the write still succeeds.
        var infos = new DirectoryInfo(_directory)
            .GetFiles(DiagnosticsPaths.ReportPrefix + "*.txt")
            .OrderByDescending(f => f.Name, StringComparer.Ordinal)
            .Skip(_maxFiles);
        foreach (FileInfo info in infos)
        {
            try { info.Delete(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
