using System.Collections.Concurrent;
using JaldeZo.Ui.Diagnostics;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;

namespace JaldeZo.Ui.Bootstrap;

/// <summary>
/// Captura de errores del proceso de escritorio: nunca mueren en silencio.
/// Cada error llega al registro de actividad y el usuario recibe un aviso sin que se apilen
/// varios cuadros a la vez. Los manejadores de WPF y del dominio del proceso terminan llamando aquí.
/// Además de la traza en el registro de actividad, cada caída relevante escribe un informe de
/// «última voluntad» con el contexto completo.
/// </summary>
public sealed class GlobalExceptionHandler
{
    /// <summary>Título de todos los cuadros de error de la aplicación.</summary>
    public const string DialogTitle = "JaldeZo";

    /// <summary>Intervalo mínimo entre informes de última voluntad del mismo tipo.</summary>
    private const long ThrottleMs = 2000;

    private readonly IAppLogger _logger;
    private readonly IUserDialogs _dialogs;
    private readonly ILastWillWriter? _lastWill;
    private int _dialogActive;

    /// <summary>Marca de las últimas escrituras por tipo de vía crítica, para limitarlas.</summary>
    private readonly ConcurrentDictionary<string, long> _lastWillTicks = new();

    /// <summary>Crea el manejador.</summary>
    /// <param name="lastWill">
    /// Servicio opcional de «última voluntad». Si se omite, las caídas no dejan informe de
    /// diagnóstico (útil en pruebas).
    /// </param>
    public GlobalExceptionHandler(IAppLogger logger, IUserDialogs dialogs, ILastWillWriter? lastWill = null)
    {
        // The last-will writer is optional and is stored without a null check; the logger and
        // dialogs are required and throw on null.
        _lastWill = lastWill;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    }

    /// <summary>
    /// Elemento no controlado en el hilo de UI. Se marca como gestionado para que el ciclo de
    /// mensajes siga vivo: el daño queda acotado a lo que en ese instante se estaba renderizando.
    /// </summary>
    public bool HandleDispatcherException(Exception exception)
    {
        _logger.Error("Excepción no controlada en el hilo de UI.", exception);
        WriteLastWill("Dispatcher", exception);
        NotifyUser("Ocurrió un problema inesperado, pero la aplicación puede seguir funcionando.");
        // Returning true tells the caller to mark the dispatcher exception as handled, so the
        // message loop keeps running.
        return true;
    }

    /// <summary>Fallo procedente del dominio de aplicación no capturado en ningún sitio.</summary>
    public void HandleDomainException(object exceptionObject, bool isTerminating)
    {
        // The domain event can carry a non-Exception object; its text then goes into the note,
        // because the exception passed on is null.
        var exception = exceptionObject as Exception;
        _logger.Error($"Excepción no controlada en el dominio (terminando={isTerminating}): {exceptionObject}", exception);

        // Non-terminating domain errors are only logged: no report and no dialog.
        if (isTerminating)
        {
            WriteLastWill("Dominio (terminando)", exception, exception is null ? exceptionObject?.ToString() : null);
            NotifyUser("JaldeZo encontró un error grave y debe cerrarse.");
        }
    }

    /// <summary>
    /// Excepción de una tarea que nadie llegó a observar (suele pasar con <c>async void</c> en
    /// efectos colaterales). Se deja registro para no perder el error y se marca como observada.
    /// </summary>
    public void HandleUnobservedTaskException(Exception exception, Action markObserved)
    {
        _logger.Error("Excepción de tarea no observada.", exception);
        WriteLastWill("Tarea no observada", exception);
        markObserved();
    }

    /// <summary>
    /// Escribe el informe de última voluntad si procede y limita la frecuencia por tipo:
    /// una avalancha de errores idénticos no genera un informe por error.
    /// </summary>
    private void WriteLastWill(string kind, Exception? exception, string? note = null)
    {
        if (_lastWill is null)
        {
            return;
        }

        var now = Environment.TickCount64;
        // The first call for a kind seeds a tick just past the interval, so the first report is
        // never throttled.
        var last = _lastWillTicks.GetOrAdd(kind, now - ThrottleMs - 1);
        // Reports for one kind are spaced at least 2000 ms apart; a burst at 0, 500 and 2100 ms
        // writes the first and the third.
        if (now - last < ThrottleMs)
        {
            return;
        }

        // The time is stamped before writing, so a write that throws still counts toward the
        // limit. The read-then-set pair is not atomic.
        _lastWillTicks[kind] = now;
        try
        {
            _lastWill.Write(kind, exception, note);
        }
        catch (Exception writeException)
        {
            // No debe lanzar nunca. Se deja rastro en el registro de actividad.
            _logger.Warn("No se pudo escribir el informe de última voluntad.", writeException);
        }
    }

    /// <summary>
    /// Only one dialog at a time; errors raised while one is open are logged but not shown.
    /// </summary>
    private void NotifyUser(string headline)
    {
        // Si ya hay un aviso abierto, no apilar más modales.
        if (Interlocked.CompareExchange(ref _dialogActive, 1, 0) != 0)
        {
            return;
        }

        try
        {
            _dialogs.Error(DialogTitle, headline + "\n\nSi el problema se repite, envía el archivo de registro:\n" + _logger.LogLocation);
        }
        catch (Exception dialogException)
        {
            _logger.Warn("No se pudo mostrar el diálogo de error.", dialogException);
        }
        finally
        {
            // The flag is released in finally, so a dialog that throws does not block every later
            // notice.
            Interlocked.Exchange(ref _dialogActive, 0);
        }
    }
}
