using System.IO;

namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Latido de vida del proceso: una línea a <c>latido.log</c> en el directorio de diagnóstico
/// cada 30 s con métricas del proceso, pestaña activa y última acción, con rotación <c>.old</c>
/// a 128 KB. Si el fichero deja de crecer, el proceso ya no estaba vivo.
/// </summary>
public sealed class Heartbeat : IDisposable
{
    /// <summary>Nombre del fichero: una línea por latido, rotación <c>.old</c> al umbral.</summary>
    public const string FileName = "latido.log";

    /// <summary>Umbral de rotación: lo antiguo a <c>latido.log.old</c>.</summary>
    public const long MaxBytes = 128L * 1024;

    /// <summary>Periodo entre latidos (30 s).</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(30);

    private readonly string _directory;
    private readonly TimeSpan _interval;
    private readonly Func<DateTime> _now;
    private readonly Func<ProcessMetricsSnapshot> _metrics;
    private readonly object _gate = new();
    private readonly ActionTrail? _trail;
    private System.Threading.Timer? _timer;
    private bool _disposed;

    public Heartbeat(
        string directory,
        TimeSpan? interval = null,
        Func<DateTime>? now = null,
        Func<ProcessMetricsSnapshot>? metrics = null,
        ActionTrail? trail = null)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _interval = interval ?? DefaultInterval;
        _now = now ?? (() => DateTime.Now);
        _metrics = metrics ?? ProcessMetrics.Capture;
        _trail = trail;
    }

    private string FilePath => Path.Combine(_directory, FileName);

    /// <summary>Arranca el temporizador; el primer latido llega tras <c>interval</c> y luego cada <c>interval</c>.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _timer != null) return;
            // One-shot timer that Tick re-arms after each beat. Slow disk writes therefore never
            // overlap and never pile up.
            _timer = new System.Threading.Timer(_ => Tick(), null, _interval, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Escribe una línea (inmediato, sin esperar al vencimiento); también lo invoca el temporizador.</summary>
    public void Beat()
    {
        // Also called directly, outside _gate. Each beat reopens the file, and I/O failures are
        // silently skipped.
        try
        {
            Directory.CreateDirectory(_directory);
            RotateIfNeeded();
            // Metrics and trail values are read at write time, so every line shows the state at
            // that beat.
            string line = $"{_now():yyyy-MM-dd HH:mm:ss} {_metrics().ToLine()}{ActionPart()}{Environment.NewLine}";
            File.AppendAllText(FilePath, line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private string ActionPart()
        => _trail is null
            ? string.Empty
            : $" pestaña={_trail.ActiveTab} ultima=\"{_trail.LastEntry}\"";

    /// <summary>
    /// Re-arms only after Beat has finished, and only if not disposed. This stops a timer callback
    /// that was already running from reviving a disposed instance.
    /// </summary>
    private void Tick()
    {
        Beat();
        lock (_gate)
        {
            if (!_disposed)
            {
                _timer?.Change(_interval, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }
    }

    private void RotateIfNeeded()
    {
        var info = new FileInfo(FilePath);
        // Checked before appending, so the file can pass 128 KB by one line. Only one .old is
        // kept.
        if (info.Exists && info.Length >= MaxBytes)
        {
            File.Move(FilePath, FilePath + ".old", overwrite: true);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Set under the same lock Tick uses to re-arm, so no new tick is scheduled after
            // Dispose. A Beat already running can still finish.
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }
}
