namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Pestaña de la navegación: el servicio de navegación llama a <see cref="ActivateAsync"/> cada vez que se abre.
/// </summary>
public interface ITabViewModel
{
    /// <summary>Carga (o refresca) lo que la pestaña necesita al mostrarse.</summary>
    Task ActivateAsync(CancellationToken cancellationToken);
}
