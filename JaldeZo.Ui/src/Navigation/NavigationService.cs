/*
 * Implements navigation on top of the static catalog. It takes the catalog's sections and flattens
 * them into one item list. On each navigation it resolves the entry's view model from the
 * container, publishes it as the current content, records the id in the shared action trail,
 * raises Navigated and then activates the tab if the view model is one.
 */
using JaldeZo.Ui.Diagnostics;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace JaldeZo.Ui.Navigation;

/// <summary>
/// Navegación del escritorio sobre <see cref="NavigationCatalog"/>: resuelve el ViewModel de la
/// entrada en el contenedor, lo publica como contenido actual, anota la navegación en el rastro
/// de acciones y activa la pestaña.
/// </summary>
public sealed class NavigationService : INavigationService
{
    private readonly IServiceProvider _services;
    private readonly IAppLogger _logger;

    public NavigationService(IServiceProvider services, IAppLogger logger)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Sections = NavigationCatalog.Sections;
        // Flattened section by section, so AllItems follows the rail from top to bottom.
        AllItems = Sections.SelectMany(s => s.Items).ToList();
    }

    public IReadOnlyList<NavSection> Sections { get; }

    public IReadOnlyList<NavItem> AllItems { get; }

    public NavItem? Current { get; private set; }

    public object? CurrentContent { get; private set; }

    public event EventHandler<NavigatedEventArgs>? Navigated;

    public NavItem? FindItemById(string id) =>
        AllItems.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));

    public Task NavigateByIdAsync(string id, CancellationToken cancellationToken = default) =>
        FindItemById(id) is { } item ? NavigateAsync(item, cancellationToken) : Task.CompletedTask;

    public async Task NavigateAsync(NavItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Resolved before Current and CurrentContent change, so if the container cannot provide
        // the type, GetRequiredService throws and the previous section stays current.
        var content = _services.GetRequiredService(item.ViewModelType);
        Current = item;
        CurrentContent = content;
        ActionTrail.Shared.RecordNavigation(item.Id);
        Navigated?.Invoke(this, new NavigatedEventArgs(item));

        if (content is ITabViewModel tab)
        {
            try
            {
                // Navigated has already fired, so listeners see the new content while it loads.
                // Cancellation is swallowed and other failures are logged, so an activation error
                // never faults NavigateAsync.
                await tab.ActivateAsync(cancellationToken).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.Error($"No se pudo cargar la sección '{item.Title}'.", ex);
            }
        }
    }
}
