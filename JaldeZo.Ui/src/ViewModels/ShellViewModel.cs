using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Navigation;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.Updates;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// The shell: the top-level ViewModel that owns navigation, the Pro state, elevation, and updates.
/// Section hosting routes through <see cref="INavigationService"/>: the nav rail and command palette
/// navigate through one pipeline.
/// </summary>
public sealed class ShellViewModel : ViewModelBase, IDisposable
{
    // Text the Updates command button returns to once a check ends (in any outcome).
    private const string UpdateButtonIdleText = "Buscar Actualizaciones";

    private readonly IProGate _pro;
    private readonly IElevationService _elevation;
    private readonly IUserDialogs _dialogs;
    private readonly UpdateFlowCoordinator _updates;
    private readonly INavigationService _navigation;
    private readonly bool _isElevated;

    // Guarded against double-dispose and against notifications racing unsubscription so a
    // late Pro/navigation change can't raise PropertyChanged on a disposed shell.
    private bool _disposed;

    // "Verificando..." while a check is in flight, then the outcome message once it finishes,
    // e.g. "v1.3.2 • Al día" or "Nueva: v1.4.0!".
    private string _updateStatusText;
    private string _updateButtonText = UpdateButtonIdleText;
    private bool _isUpdateAvailable;

    private bool _isSidebarCollapsed;

    // Command Palette (Ctrl+K) state. The typed query, materialized results, and the open/closed flag are
    // bound; the index they search over is built lazily (see BuildPaletteIndex).
    private bool _isCommandPaletteOpen;
    private string _commandPaletteQuery = string.Empty;
    private IReadOnlyList<CommandPaletteResult> _commandPaletteResults = Array.Empty<CommandPaletteResult>();
    private CommandPaletteResult? _selectedPaletteResult;
    private CommandPaletteIndex? _paletteIndex;

    public ShellViewModel(
        IProGate pro,
        IElevationService elevation,
        IUserDialogs dialogs,
        UpdateFlowCoordinator updates,
        IAppLogger logger,
        // Owns the current-section content. Optional so hosts without a window can construct the
        // shell; the fallback is a no-op service.
        INavigationService? navigation = null,
        // UI-thread dispatcher the base forwards PropertyChanged through. null = no dispatch.
        IUiDispatcher? ui = null)
        : base(logger, ui)
    {
        // Required collaborators fail fast here; only navigation and the dispatcher may be
        // omitted.
        _pro = pro ?? throw new ArgumentNullException(nameof(pro));
        _elevation = elevation ?? throw new ArgumentNullException(nameof(elevation));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
        _navigation = navigation ?? new NullNavigationService();
        // Elevation is read once at construction. A process cannot change its own elevation, so
        // the admin labels and the restart offer never re-query it.
        _isElevated = elevation.IsElevated;
        _updateStatusText = $"{AppInfo.VersionText} • Al día";

        // The stored preference is read before the setter is wired. Assigning the field directly
        // avoids writing the file back on startup.
        _isSidebarCollapsed = LoadSidebarCollapsedPreference();

        // React to licence changes (activation / revocation) from anywhere in the app
        // so the header badge and branding refresh immediately. Unsubscribed on Dispose.
        _pro.Changed += OnProChanged;
        // This is paired with the unsubscribe in Dispose. Without it, the navigation service would
        // keep this shell alive and keep raising on it.
        _navigation.Navigated += OnNavigated;

        RestartAsAdminCommand = new RelayCommand(OfferRestartAsAdmin);

        // Updates go through the guarded surface (busy/disable while the server is queried)
        // plus CancellationToken.
        CheckUpdatesCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(CheckUpdatesAsync, "Error al verificar actualizaciones:", ct, OnCheckFailed));

        // The command argument is either a NavItem or a section id string; ExecuteNavigateAsync
        // handles both, so the rail and the command palette share one navigation pipeline.
        NavigateCommand = new AsyncRelayCommand<object?>(ExecuteNavigateAsync);
        ToggleSidebarCommand = new RelayCommand(ToggleSidebar);

        OpenCommandPaletteCommand = new RelayCommand(OpenCommandPalette);
        CloseCommandPaletteCommand = new RelayCommand(CloseCommandPalette);
        ToggleCommandPaletteCommand = new RelayCommand(ToggleCommandPalette);
        SelectPaletteResultCommand = new AsyncRelayCommand<CommandPaletteResult?>(ExecuteSelectPaletteResultAsync);
    }

    /// <summary>
    /// Raised when a check resolves to an update, carrying the full result to preview. A host subscribes
    /// this and shows its modal; null (e.g. test runs) skips the modal and keeps the status text only.
    /// </summary>
    public Action<UpdateCheckResult>? UpdateModalPresenter { get; set; }

    public IRelayCommand RestartAsAdminCommand { get; }

    /// <summary>
    /// Check-for-updates, guarded (disabled while in flight) and cancellable.
    /// </summary>
    public IAsyncRelayCommand CheckUpdatesCommand { get; }

    /// <summary>
    /// Switches to a section. The command argument is either a <see cref="NavItem"/> or an item id string,
    /// both routed through <see cref="INavigationService"/>.
    /// </summary>
    public IAsyncRelayCommand<object?> NavigateCommand { get; }

    public IRelayCommand ToggleSidebarCommand { get; }

    public string AppVersionBadge => AppInfo.VersionText;

    public IRelayCommand OpenCommandPaletteCommand { get; }
    public IRelayCommand CloseCommandPaletteCommand { get; }
    public IRelayCommand ToggleCommandPaletteCommand { get; }
    public IAsyncRelayCommand<CommandPaletteResult?> SelectPaletteResultCommand { get; }

    /// <summary>The content host: the sidebar, the command palette, and <see cref="CurrentContent"/> read it.</summary>
    public INavigationService Navigation => _navigation;
    public IReadOnlyList<NavSection> Sections => _navigation.Sections;
    public NavItem? Current => _navigation.Current;
    public object? CurrentContent => _navigation.CurrentContent;

    public bool IsSidebarCollapsed
    {
        get => _isSidebarCollapsed;
        set
        {
            if (SetProperty(ref _isSidebarCollapsed, value))
            {
                SaveSidebarCollapsedPreference(value);
            }
        }
    }

    public bool IsCommandPaletteOpen
    {
        get => _isCommandPaletteOpen;
        set => SetProperty(ref _isCommandPaletteOpen, value);
    }

    public string CommandPaletteQuery
    {
        get => _commandPaletteQuery;
        set
        {
            if (SetProperty(ref _commandPaletteQuery, value))
            {
                UpdateCommandPaletteResults();
            }
        }
    }

    public IReadOnlyList<CommandPaletteResult> CommandPaletteResults
    {
        get => _commandPaletteResults;
        private set => SetProperty(ref _commandPaletteResults, value);
    }

    public bool HasNoPaletteResults => _commandPaletteResults.Count == 0 && !string.IsNullOrWhiteSpace(_commandPaletteQuery);

    public CommandPaletteResult? SelectedPaletteResult
    {
        get => _selectedPaletteResult;
        set => SetProperty(ref _selectedPaletteResult, value);
    }

    /// <summary>
    /// Moves the selection by <paramref name="delta"/> (-1 = up, +1 = down) over the materialized,
    /// already-ordered list, clamping at the ends (up at the first result / down at the last
    /// stays put) instead of wrapping. A no-op (beyond clearing the selection) when the list is empty.
    /// </summary>
    public void MovePaletteSelection(int delta)
    {
        if (CommandPaletteResults.Count == 0)
        {
            SelectedPaletteResult = null;
            return;
        }

        // The selection may be an instance from a previous result list, so it is matched by item
        // id rather than by reference.
        var currentIndex = SelectedPaletteResult == null ? -1 : IndexOfResult(SelectedPaletteResult);
        // With nothing highlighted, down (or zero) starts at the first result and up starts at the
        // last. For example, with 5 results and delta -1 the index becomes 4.
        if (currentIndex < 0)
        {
            currentIndex = delta >= 0 ? 0 : CommandPaletteResults.Count - 1;
        }
        else
        {
            // Clamping, not wrapping. With 5 results, index 4 plus 1 stays at 4, and index 0 minus
            // 1 stays at 0.
            currentIndex = Math.Clamp(currentIndex + delta, 0, CommandPaletteResults.Count - 1);
        }

        SelectedPaletteResult = CommandPaletteResults[currentIndex];
    }

    /// <summary>
    /// Activates the currently highlighted palette result (or, when nothing is highlighted, the first
    /// result). Closes the palette and navigates.
    /// </summary>
    public Task ExecuteSelectedPaletteResultAsync()
        => ExecuteSelectPaletteResultAsync(SelectedPaletteResult ?? CommandPaletteResults.FirstOrDefault());

    // The UI binds these; they are re-raised via OnProChanged.
    public bool IsPro => _pro.IsPro;

    // Header status when the debug override is active; else the real edition.
    public string TierBadgeText => _pro.SimulatedFree
        ? "PRO simulado: modo gratis (solo pruebas)"
        : IsPro ? "EDICIÓN PRO ACTIVA" : "EDICIÓN GRATUITA";

    public string LicenseButtonText => IsPro ? "JaldeZo PRO (Activo)" : "Desbloquear PRO (10 USD)";

    public string LicenseButtonToolTip => IsPro
        ? "Licencia PRO vitalicia para la 1.x. Todas las funciones avanzadas están desbloqueadas."
        : "Estás en la edición gratuita. Pulsa para activar tu licencia o adquirir PRO por 10 USD (≈ 40.000 COP). " +
          "Pagas una vez y usas JaldeZo 1.x para siempre, con todas las actualizaciones de la 1.x. " +
          "Una versión mayor futura podría ser de pago, con descuento para quienes ya compraron.";

    // Tab titles formatted through the shared ProLabel helper according to the edition.
    public string PowerTabText => ProLabel.Format("Energía & Afinidad CPU y Prioridad Dinámica", IsPro);
    public string ESportsTabText => ProLabel.Format("Perfiles eSports", IsPro);

    public bool IsElevated => _isElevated;

    public string AdminStatusText => _isElevated
        ? "Ejecutando como administrador"
        : "Sin permisos de administrador";

    public string AdminToolTip => _isElevated
        ? "La aplicación se está ejecutando con permisos de Administrador."
        : "Haz clic aquí para reiniciar la aplicación como Administrador.";

    /// <summary>Version + last-check result ("v1.3.2 • Al día", "Nueva: v1.4.0!"), or "Verificando..." while busy.</summary>
    public string UpdateStatusText
    {
        get => _updateStatusText;
        private set => SetProperty(ref _updateStatusText, value);
    }

    /// <summary>"Buscando..." while a check runs, idle text otherwise.</summary>
    public string UpdateButtonText
    {
        get => _updateButtonText;
        private set => SetProperty(ref _updateButtonText, value);
    }

    /// <summary>True once a check resolved to a newer version.</summary>
    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        private set => SetProperty(ref _isUpdateAvailable, value);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _pro.Changed -= OnProChanged;
        _navigation.Navigated -= OnNavigated;
    }

    private void OnProChanged(object? sender, EventArgs e)
    {
        void Notify()
        {
            if (_disposed)
            {
                return;
            }

            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(TierBadgeText));
            OnPropertyChanged(nameof(LicenseButtonText));
            OnPropertyChanged(nameof(LicenseButtonToolTip));
            OnPropertyChanged(nameof(PowerTabText));
            OnPropertyChanged(nameof(ESportsTabText));
        }

        // Handlers may run on a background thread, for example a licence change raised from a
        // worker. The notifications are then marshalled so bindings update on the UI thread.
        if (ShouldDispatchOnCurrentThread())
        {
            DispatchToUi(Notify);
        }
        else
        {
            Notify();
        }
    }

    // The current section changed. Raise both Current and CurrentContent so bindings repaint.
    // Marshalled through the dispatcher like the other change handlers.
    private void OnNavigated(object? sender, NavigatedEventArgs e)
    {
        void Notify()
        {
            if (_disposed)
            {
                return;
            }

            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(CurrentContent));
        }

        if (ShouldDispatchOnCurrentThread())
        {
            DispatchToUi(Notify);
        }
        else
        {
            Notify();
        }
    }

    private async Task ExecuteNavigateAsync(object? parameter)
    {
        // Any other argument type, including null, is silently ignored.
        switch (parameter)
        {
            case NavItem item:
                await _navigation.NavigateAsync(item).ConfigureAwait(true);
                break;
            case string id:
                await _navigation.NavigateByIdAsync(id).ConfigureAwait(true);
                break;
        }
    }

    private void ToggleSidebar() => IsSidebarCollapsed = !IsSidebarCollapsed;

    private void OpenCommandPalette()
    {
        // The field is written directly, and the change raised by hand, so results are recomputed
        // exactly once below. This also runs when the query is already empty, where going through
        // the setter would skip the refresh.
        _commandPaletteQuery = string.Empty;
        OnPropertyChanged(nameof(CommandPaletteQuery));
        UpdateCommandPaletteResults();
        IsCommandPaletteOpen = true;
    }

    private void CloseCommandPalette()
    {
        IsCommandPaletteOpen = false;
        // This goes through the setter so the results reset for the next open. When the query is
        // already empty, nothing is recomputed.
        CommandPaletteQuery = string.Empty;
    }

    private void ToggleCommandPalette()
    {
        if (IsCommandPaletteOpen)
        {
            CloseCommandPalette();
        }
        else
        {
            OpenCommandPalette();
        }
    }

    /// <summary>
    /// Recomputes <see cref="CommandPaletteResults"/> from the current <see cref="CommandPaletteQuery"/>:
    /// an empty (or whitespace) query lists every indexed item; otherwise the index's search results.
    /// The highlight is the first result (or none, for an empty list, which drives the empty-state hint).
    /// </summary>
    private void UpdateCommandPaletteResults()
    {
        // The index is built on first use and then cached. Sections or items added to navigation
        // later will not appear in the palette.
        var index = _paletteIndex ?? (_paletteIndex = BuildPaletteIndex());
        CommandPaletteResults = string.IsNullOrWhiteSpace(_commandPaletteQuery)
            ? index.All
            : index.Search(_commandPaletteQuery);
        SelectedPaletteResult = CommandPaletteResults.Count > 0 ? CommandPaletteResults[0] : null;
        // HasNoPaletteResults is computed, so it must be raised after both the results and the
        // query may have changed.
        OnPropertyChanged(nameof(HasNoPaletteResults));
    }

    private CommandPaletteIndex BuildPaletteIndex()
    {
        // Build a section id -> title dictionary, then hand the flat item list plus a title lookup
        // to the index.
        var titles = new Dictionary<string, string>(StringComparer.Ordinal);
        // The ?? guards against a service returning null sections. A duplicate section id keeps
        // the last title seen.
        foreach (var section in _navigation.Sections ?? Array.Empty<NavSection>())
        {
            titles[section.Id] = section.Title;
        }

        return new CommandPaletteIndex(
            _navigation.AllItems,
            id => titles.TryGetValue(id, out var title) ? title : string.Empty);
    }

    private int IndexOfResult(CommandPaletteResult selected)
    {
        for (var i = 0; i < CommandPaletteResults.Count; i++)
        {
            if (string.Equals(CommandPaletteResults[i].Item.Id, selected.Item.Id, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    private async Task ExecuteSelectPaletteResultAsync(CommandPaletteResult? result)
    {
        if (result is null)
        {
            return;
        }

        // The palette closes before navigating, so it is already dismissed while the section
        // loads.
        CloseCommandPalette();
        await _navigation.NavigateAsync(result.Item).ConfigureAwait(true);
    }

    private void OfferRestartAsAdmin()
    {
        if (_isElevated)
        {
            // Already elevated: no dialog and no restart.
            return; // nada que hacer si ya somos admin
        }

        if (_dialogs.Confirm(
                "Elevación Requerida",
                "JaldeZo requiere permisos de administrador para ejecutar herramientas de rescate (SFC, DISM) y optimizaciones de sistema.\n\n¿Deseas reiniciar la aplicación como Administrador ahora?"))
        {
            _elevation.RestartAsAdmin();
        }
    }

    // Surface "Verificando..." while the server is queried, then the outcome. Other failures are
    // reported through OnCheckFailed by the guarded run.
    private async Task CheckUpdatesAsync(CancellationToken ct = default)
    {
        // Set before the await so the user sees progress while the server is queried.
        UpdateStatusText = "Verificando...";
        UpdateButtonText = "Buscando...";

        // The finally always restores the idle button text, in every outcome, so it never gets
        // stuck on "Buscando...".
        try
        {
            var outcome = await _updates.CheckAsync(ct).ConfigureAwait(true);
            ShowOutcome(outcome);
        }
        catch (OperationCanceledException)
        {
            UpdateStatusText = "Cancelado";
        }
        finally
        {
            UpdateButtonText = UpdateButtonIdleText;
        }
    }

    private void ShowOutcome(UpdateCheckOutcome outcome)
    {
        // The flag is reset on every outcome, so a later up-to-date or failed check clears an
        // earlier "update available".
        IsUpdateAvailable = outcome.Status == UpdateCheckStatus.UpdateAvailable;

        switch (outcome.Status)
        {
            case UpdateCheckStatus.CouldNotCheck:
                UpdateStatusText = "No se pudo comprobar";
                _dialogs.Warning(
                    "Verificación de Actualizaciones",
                    outcome.Message + "\n\nVerifica tu conexión a Internet o visita " +
                    "downloads.example/jaldezo/ para descargar la versión más reciente manualmente.");
                return;

            case UpdateCheckStatus.UpdateAvailable:
                // UpdateAvailable without a result falls through to the up-to-date branch below.
                var result = outcome.Result;
                if (result is not null)
                {
                    UpdateStatusText = $"Nueva: v{result.LatestVersion}!";

                    // Present the full modal when a host has subscribed one; headless (tests) keeps
                    // the status text only.
                    UpdateModalPresenter?.Invoke(result);
                    return;
                }

                break;
        }

        // Up to date, or nothing to install: report the current version.
        var currentVersion = outcome.Result?.CurrentVersion ?? string.Empty;
        UpdateStatusText = $"v{currentVersion} • Al día";
        _dialogs.Info(
            "JaldeZo Actualizado",
            $"¡Ya tienes la versión más reciente de JaldeZo instalada! (v{currentVersion})\n\n" +
            "No hay actualizaciones pendientes en este momento.");
    }

    private void OnCheckFailed(Exception ex)
    {
        UpdateStatusText = "Error";
        // The idle text is set again here as well, because this can run after the finally has
        // already reset it.
        UpdateButtonText = UpdateButtonIdleText;
        _dialogs.Error("JaldeZo", "No se pudo comprobar si hay actualizaciones.");
    }

    private static string GetUiConfigPath()
    {
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localApp, "JaldeZo", "ui.json");
    }

    private static bool LoadSidebarCollapsedPreference()
    {
        try
        {
            var path = GetUiConfigPath();
            if (File.Exists(path))
            {
                // A malformed file, or a non-boolean value, throws and falls back to expanded
                // (false).
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("isSidebarCollapsed", out var val))
                {
                    return val.GetBoolean();
                }
            }
        }
        catch
        {
            // Default to expanded
        }

        return false;
    }

    private static void SaveSidebarCollapsedPreference(bool collapsed)
    {
        try
        {
            var path = GetUiConfigPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The whole file is overwritten with just this one key, so any other keys in ui.json
            // are lost.
            var json = JsonSerializer.Serialize(new { isSidebarCollapsed = collapsed });
            // Every toggle writes synchronously on the UI thread. Write failures are swallowed, so
            // the preference simply isn't persisted.
            File.WriteAllText(path, json);
        }
        catch
        {
            // Ignore silently
        }
    }

    /// <summary>
    /// Fallback when no navigation service is injected: navigation is a no-op, current is null, and
    /// events never fire.
    /// </summary>
    private sealed class NullNavigationService : INavigationService
    {
        // Reports no sections or items so the rail and palette stay empty.
        public IReadOnlyList<NavSection> Sections { get; } = Array.Empty<NavSection>();
        public IReadOnlyList<NavItem> AllItems { get; } = Array.Empty<NavItem>();
        public NavItem? FindItemById(string id) => null;

        public NavItem? Current => null;
        public object? CurrentContent => null;
        /// <summary>
        /// The accessors are empty, so subscribing and unsubscribing cost nothing and no handler is
        /// held.
        /// </summary>
        public event EventHandler<NavigatedEventArgs>? Navigated { add { } remove { } }
        public Task NavigateAsync(NavItem item, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task NavigateByIdAsync(string id, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
