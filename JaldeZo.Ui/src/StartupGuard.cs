using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;

namespace JaldeZo.Ui;

/// <summary>
/// Cierre consciente del arranque: si la puesta en marcha falla, el fallo se registra, se
/// avisa al usuario y el cierre con <see cref="FailureExitCode"/> se delega en el llamador.
/// </summary>
internal static class StartupGuard
{
    /// <summary>
    /// Código de salida del proceso tras un fallo del arranque.
    /// </summary>
    internal const int FailureExitCode = 1;

    /// <summary>
    /// Ejecuta la "puesta en marcha" del arranque. Si falla, el fallo se notifica al usuario y
    /// el cierre con <see cref="FailureExitCode"/> se delega en el llamador.
    /// </summary>
    /// <param name="startup">Puesta en marcha: construye y muestra la ventana.</param>
    /// <param name="logger">Bitácora del fallo observado.</param>
    /// <param name="dialogs">Diálogos de usuario (error bloqueante).</param>
    /// <param name="shutdown">Cierre del proceso controlado por el caller.</param>
    /// <returns>Si la puesta en marcha se completó.</returns>
    public static bool TryRun(
        Action startup,
        IAppLogger logger,
        IUserDialogs dialogs,
        Action<int> shutdown)
    {
        // Checked before the try so a null argument throws to the caller instead of being reported
        // as a startup failure.
        ArgumentNullException.ThrowIfNull(startup);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(shutdown);

        try
        {
            startup();
            return true;
        }
        // Catch-all con bitácora: el fallo se registra y se avisa al usuario antes del cierre;
        // sin ese aviso, un proceso muerto en silencio deja al técnico sin nada que revisar.
        catch (Exception ex)
        {
            // Logged before the dialog so the failure is recorded even if showing it fails.
            logger.Error("No se pudo completar el arranque de la aplicación.", ex);
            NotifyUser(logger, dialogs);

            // Called only after the dialog is closed or has failed, so the user sees the message
            // before the process ends.
            shutdown(FailureExitCode);
            return false;
        }
    }


    // Último recurso: si ni el diálogo se muestra, el fallo ya quedó en la bitácora y solo
    // se deja constancia de que el aviso no salió.
    private static void NotifyUser(IAppLogger logger, IUserDialogs dialogs)
    {
        try
        {
            // The message points to the log location so the user can find the details.
            dialogs.Error(
                "JaldeZo",
                $"JaldeZo no pudo iniciarse correctamente. Detalles en:\n{logger.LogLocation}");
        }
        catch (Exception ex)
        {
            logger.Warn("No se pudo mostrar el aviso de fallo de arranque.", ex);
        }
    }
}
