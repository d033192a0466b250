using System.IO;

namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Registro persistente de la acción del usuario: <c>acciones.log</c> en el directorio de
/// diagnóstico. Append con write-through por línea, leyenda de omitidas, cap de tasa por segundo
/// y rotación <c>.old</c> a 96 KB.
/// </summary>
public sealed class ActionLogFile
{
    /// <summary>Nombre del fichero: cada línea es una acción de usuario.</summary>
    public const string FileName = "acciones.log";

    /// <summary>Umbral de rotación: 96 KB por fichero activo; el <c>.old</c> absorbe lo retirado.</summary>
    public const long DefaultMaxBytes = 96L * 1024;

    /// <summary>Cap de tasa: máximo de líneas de acción por segundo de reloj.</summary>
    public const int MaxLinesPerSecond = 20;

    /// <summary>
    /// Not thread-safe on its own. Append holds _gate for the rate window and for the file write.
    /// </summary>
    private readonly string _directory;
    private readonly long _maxBytes;
    private readonly object _gate = new();
    private long _windowSecond = long.MinValue;
    private int _linesInWindow;
    private int _dropped;

    public ActionLogFile(string directory, long maxBytes = DefaultMaxBytes)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        // Floor of 512 bytes, so a tiny or negative limit can't rotate the file on every line.
        _maxBytes = Math.Max(512, maxBytes);
    }

    private string FilePath => Path.Combine(_directory, FileName);

    /// <summary>
    /// Añade la línea si la tasa del segundo lo permite. Devuelve <c>false</c> cuando el cap la
    /// descarta (se suma al contador de omitidas, que sale en la siguiente línea escrita) o si
    /// la escritura falla.
    /// </summary>
    public bool Append(DateTime time, string tab, string action)
    {
        lock (_gate)
        {
            // Rate window is the whole wall-clock second taken from the given time, not from when
            // Append is called.
            long second = time.Ticks / TimeSpan.TicksPerSecond;
            var sb = new System.Text.StringBuilder(160);
            // On the first line of a new second, the count dropped in earlier seconds is written
            // just before it, with that line's timestamp. For example, 25 calls in one second
            // write 20 lines; the next accepted line is preceded by "(5 acciones omitidas por
            // frecuencia)".
            if (second != _windowSecond)
            {
                if (_dropped > 0)
                {
                    sb.Append(time.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                      .Append(" (").Append(_dropped).AppendLine(" acciones omitidas por frecuencia)");
                    _dropped = 0;
                }
                _windowSecond = second;
                _linesInWindow = 0;
            }
            // A dropped line writes nothing and is only counted; the legend comes out later.
            if (_linesInWindow >= MaxLinesPerSecond) { _dropped++; return false; }
            _linesInWindow++;
            sb.Append(time.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(tab).Append("] ").AppendLine(action);
            return Write(sb.ToString());
        }
    }

    private bool Write(string text)
    {
        try
        {
            // Recreates the directory on every write, so a deleted directory doesn't stop logging.
            Directory.CreateDirectory(_directory);
            var info = new FileInfo(FilePath);
            if (info.Exists && info.Length >= _maxBytes)
            {
                // Rotation happens before writing, so the active file can pass the limit by at
                // most one line. Only one .old is kept, and it is overwritten.
                File.Move(FilePath, FilePath + ".old", overwrite: true);
            }
            // Opens and closes the file per line with write-through. The line is on disk before
            // Append returns, and FileShare.ReadWrite lets other readers keep the file open.
            using var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.WriteThrough);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
