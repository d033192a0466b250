namespace JaldeZo.Ui.Logging;

/// <summary>
/// Implementations must accept calls from any thread; the lifecycle classes log from continuations
/// and shutdown.
/// </summary>
public interface IAppLogger
{
    /// <summary>
    /// Ruta del archivo donde la aplicación, con sus ajustes por defecto, escribe los
    /// errores en tiempo de ejecución. Está vacío cuando no hay archivo donde escribir.
    /// </summary>
    string LogLocation { get; }

    void Info(string message);

    void Warn(string message, Exception? exception = null);

    void Error(string message, Exception? exception = null);
}
