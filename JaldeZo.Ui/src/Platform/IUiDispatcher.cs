namespace JaldeZo.Ui.Platform;

/// <summary>Acceso al hilo de la interfaz, abstraído del dispatcher de WPF.</summary>
public interface IUiDispatcher
{
    /// <summary>Ejecuta la acción en el hilo de la interfaz y termina cuando se ha ejecutado.</summary>
    Task InvokeAsync(Action action, CancellationToken cancellationToken = default);
}
