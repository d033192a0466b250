namespace JaldeZo.Ui.Lifecycle;

/// <summary>
/// Acceso a los servicios de la aplicación desacoplado del host WPF, para que la
/// navegación, el reinicio y el cierre se puedan probar sin cargar la ventana real.
/// </summary>
public interface IApplicationHost
{
    /// <summary>Ruta del ejecutable en uso, para reiniciar sobre él.</summary>
    string CurrentExecutablePath { get; }

    /// <summary>Pide el cierre limpio de la aplicación.</summary>
    void Shutdown();
}
