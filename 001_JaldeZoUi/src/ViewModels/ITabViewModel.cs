namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// ViewModel de una pestaña: la navegación lo activa cada vez que se abre su sección.
/// </summary>
public interface ITabViewModel
{
    /// <summary>Carga lo que la pestaña necesita al abrirse.</summary>
    Task ActivateAsync(CancellationToken cancellationToken);
}
