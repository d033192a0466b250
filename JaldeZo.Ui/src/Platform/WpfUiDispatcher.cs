using System.Windows;
using System.Windows.Threading;

namespace JaldeZo.Ui.Platform;

/// <summary>
/// <see cref="IUiDispatcher"/> sobre el dispatcher de la aplicación WPF. En el propio hilo de la
/// interfaz, o sin aplicación, la acción se ejecuta en el acto; con el dispatcher cerrándose se
/// descarta.
/// </summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    public Task InvokeAsync(Action action, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action, DispatcherPriority.Normal, cancellationToken).Task;
    }
}
