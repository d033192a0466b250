using System.Runtime.CompilerServices;
using JaldeZo.Ui.Logging;

namespace JaldeZo.Ui.Platform;

/// <summary>
/// Envoltorios seguros sobre <see cref="IUiDispatcher"/>. Los puntos de entrada asíncronos
/// (arranque, inicialización, acciones disparadas desde eventos) nunca deben fallar
/// en silencio: el error acaba en el diario.
/// </summary>
public static class UiDispatcherExtensions
{
    /// <summary>
    /// Publica una acción hacia el dispatcher de WPF sin esperar a que termine y
    /// dejando constancia de cualquier error en el diario de diagnóstico. Sin contexto, el
    /// diario nombra al miembro que publicó la acción.
    /// </summary>
    public static void Post(this IUiDispatcher dispatcher, Action action, IAppLogger logger, [CallerMemberName] string context = "")
    {
        _ = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _ = action ?? throw new ArgumentNullException(nameof(action));
        _ = logger ?? throw new ArgumentNullException(nameof(logger));

        try
        {
            // The call does not wait for the posted action; failures are observed only through the
            // continuation.
            dispatcher.InvokeAsync(action).ContinueWith(
                t => logger.Warn($"Error controlado en {context}", t.Exception?.GetBaseException()),
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously);
        }
        catch (Exception ex)
        {
            // Covers synchronous exceptions thrown by InvokeAsync itself, such as a dispatcher
            // that is shutting down.
            logger.Warn($"Error controlado en {context}", ex);
        }
    }
}
