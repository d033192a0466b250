using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;

namespace JaldeZo.Ui.ViewModels;

public sealed class StartupViewModel : ViewModelBase, ITabViewModel
{
    private readonly IStartupManagerService _startup;
    private readonly IUserDialogs _dialogs;

    private StartupEntry? _selectedEntry;
    private bool _hasLoaded;
    private IReadOnlyList<StartupEntry> _entries = Array.Empty<StartupEntry>();

    public StartupViewModel(
        IStartupManagerService startup,
        IUserDialogs dialogs,
        IAppLogger logger)
        : base(logger)
    {
        _startup = startup ?? throw new ArgumentNullException(nameof(startup));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));

        RefreshCommand = CreateGuardedCommand(ct => RunExclusiveAsync(LoadAsync, "Error al cargar programas de inicio:", ct, ShowLoadError));
        // Gated on a selection: no selection, no action.
        var toggleCommand = new AsyncRelayCommand(
            ct => RunExclusiveAsync(ToggleAsync, "Error al modificar inicio:", ct, ShowToggleError),
            () => SelectedEntry is not null && IsNotExecuting);
        ToggleCommand = toggleCommand;
        // Tracked so the shared busy guard re-evaluates this command while another guarded run is
        // in flight.
        TrackCommand(toggleCommand);
    }

    // Guard-owned commands; the tab view drives ActivateAsync instead of calling into the service.
    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand ToggleCommand { get; }

    // The startup entries from the last load; replaced wholesale on each refresh.
    public IReadOnlyList<StartupEntry> Entries
    {
        get => _entries;
        private set => SetProperty(ref _entries, value);
    }

    public StartupEntry? SelectedEntry
    {
        get => _selectedEntry;
        set { if (SetProperty(ref _selectedEntry, value)) { NotifyGuardedCommands(); } }
    }

    public bool HasLoaded
    {
        get => _hasLoaded;
        private set => SetProperty(ref _hasLoaded, value);
    }

    // First activation loads; re-activation keeps the loaded state until the user hits Refresh.
    public Task ActivateAsync(CancellationToken cancellationToken) =>
        HasLoaded ? Task.CompletedTask : RefreshCommand.ExecuteAsync(null);

    private async Task LoadAsync(CancellationToken ct = default)
    {
        // The selection is captured before the await, because replacing Entries can make the bound
        // list clear it.
        var previousSelection = SelectedEntry;

        var next = await _startup.GetAllStartupEntriesAsync(ct).ConfigureAwait(true);

        Entries = next;

        // Set only after a successful fetch. A failed first load leaves HasLoaded false, so the
        // next activation tries again.
        HasLoaded = true;

        // A refresh replaces the entry instances, which would drop the user's selection;
        // re-pin the equivalent row so Toggle keeps working.
        if (previousSelection is not null)
        {
            // Name and command compare case-insensitively, while scope and location must match
            // exactly. If nothing matches, the selection becomes null and Toggle is disabled.
            SelectedEntry = next.FirstOrDefault(
                e => string.Equals(e.Name, previousSelection.Name, StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(e.Command, previousSelection.Command, StringComparison.OrdinalIgnoreCase) &&
                     e.Scope == previousSelection.Scope &&
                     e.Location == previousSelection.Location);
        }
    }

    private void ShowLoadError(Exception ex) =>
        _dialogs.Warning("Inicio de Windows", $"Error al cargar programas de inicio: {ex.Message}");

    // Flips the selected entry's enabled state and reloads the list on success.
    private async Task ToggleAsync(CancellationToken ct = default)
    {
        var current = SelectedEntry;
        // CanExecute already blocks this case. The check still covers direct calls and a selection
        // cleared mid-run.
        if (current is null)
        {
            _dialogs.Info("Selección Requerida", "Selecciona un programa de la lista para alternar su estado.");
            return;
        }

        // The new state is the inverse of the snapshot taken at selection time. The list reloads
        // only when the service reports success, so a false return leaves the stale list on screen
        // with no message.
        if (await _startup.ToggleStartupEntryAsync(current, !current.IsEnabled, ct).ConfigureAwait(true))
        {
            await LoadAsync(ct).ConfigureAwait(true);
        }
    }

    private void ShowToggleError(Exception ex) =>
        _dialogs.Error("Error", $"Error al modificar inicio: {ex.Message}");
}
