namespace JaldeZo.Ui.Navigation;

/// <summary>
/// Navegación entre secciones: el catálogo del panel lateral, la sección actual y su contenido
/// (el ViewModel de la pestaña, que MainWindow pinta con su vista).
/// </summary>
public interface INavigationService
{
    /// <summary>Secciones del panel lateral, en orden.</summary>
    IReadOnlyList<NavSection> Sections { get; }

    /// <summary>Todas las entradas, en el orden del panel.</summary>
    IReadOnlyList<NavItem> AllItems { get; }

    /// <summary>Entrada con ese id, o null.</summary>
    NavItem? FindItemById(string id);

    /// <summary>Entrada actual, o null antes de la primera navegación.</summary>
    NavItem? Current { get; }

    /// <summary>ViewModel de la entrada actual.</summary>
    object? CurrentContent { get; }

    /// <summary>Se dispara tras cambiar <see cref="Current"/> y <see cref="CurrentContent"/>.</summary>
    event EventHandler<NavigatedEventArgs>? Navigated;

    /// <summary>Abre la entrada y activa su pestaña.</summary>
    Task NavigateAsync(NavItem item, CancellationToken cancellationToken = default);

    /// <summary>Abre la entrada con ese id; un id desconocido no hace nada.</summary>
    Task NavigateByIdAsync(string id, CancellationToken cancellationToken = default);
}
