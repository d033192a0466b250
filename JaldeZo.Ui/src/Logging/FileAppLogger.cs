using System.IO;

namespace JaldeZo.Ui.Logging;

public sealed partial class FileAppLogger : IAppLogger
{
    /// <summary>
    /// Anula la carpeta de registros con una variable de entorno (CI). En el runner
    /// <c>windows-latest</c> las ``ProgramData`` y ``ServiceProfiles`` asociadas a
    /// ``LocalApplicationData`` con el usuario de trabajo lanzan
    /// ``UnauthorizedAccessException``; la CI redirige los registros a su
    /// directorio temporal del proceso.
    /// </summary>
    public const string LogDirectoryVariable = "JALDEZO_LOG_DIR";

    /// <summary>
    /// Serializes writes from several threads onto the same daily file.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _directory;
    private readonly Func<DateTime> _now;

    public FileAppLogger(string? directory = null, Func<DateTime>? now = null)
    {
        // A null, empty or whitespace-only directory falls back to the resolved default, so
        // _directory is never blank.
        _directory = string.IsNullOrWhiteSpace(directory) ? DefaultDirectory() : directory!;
        // Injectable clock; tests pass a fixed time to pin the file name.
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>
    /// One file per local day, e.g. a clock reading of 5 March 2025 gives "ui-20250305.log"; the
    /// name is recomputed on each read, so it rolls over at midnight.
    /// </summary>
    public string LogLocation => Path.Combine(_directory, $"ui-{_now():yyyyMMdd}.log");

    /// <summary>
    /// Carpeta de los registros. La variable de entorno de CI anula
    /// <c>LocalApplicationData</c> porque en el runner ``windows-latest``
    /// ese perfil apunta a rutas que el usuario de la CM no puede
    /// crear (ver la documentación de la variable al inicio del archivo).
    /// </summary>
    public static string DefaultDirectory() => ResolveDirectory(
        Environment.GetEnvironmentVariable(LogDirectoryVariable));

    /// <summary>
    /// Resuelve la carpeta de registros a partir de un valor ya leído: el
    /// valor de <see cref="LogDirectoryVariable"/> o, si está vacío, la
    /// carpeta <c>LocalApplicationData</c>. Devuelve sin tocar el disco.
    /// </summary>
    internal static string ResolveDirectory(string? overrideDirectory)
    {
        // A whitespace-only variable counts as unset, so a blank CI value cannot produce a blank
        // path.
        if (!string.IsNullOrWhiteSpace(overrideDirectory))
        {
            return overrideDirectory!;
        }

        var local = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        // Default path is LocalApplicationData\JaldeZo\logs; nothing is created here.
        return Path.Combine(local, "JaldeZo", "logs");
    }

    public void Info(string message) => Write("INFO", message, null);

    public void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

    public void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);
}
