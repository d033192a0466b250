/*
 * Backs a tab that lists system restore points, creates a manual one, opens the Windows restore
 * wizard, and shows journal entries for changes still pending rollback so the user can discard
 * selected ones. Loading goes through LoadAsync, which fetches restore points off the UI thread,
 * marks the tab loaded and then reloads the journal. Creating a point reloads both lists, while
 * discarding reloads only the journal. Each row view model is given OnRowSelectionChanged, so the
 * selection count, summary and discard command state follow row selection. The journal and
 * elevation service are optional: without the journal the pending section never fills and discard
 * does nothing, and without the elevation service creation is not blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ViewModels;

public sealed class SafetyViewModel : ViewModelBase, ITabViewModel
{
    /// <summary>
    /// Shown by DiscardSelectedAsync before DiscardAsync is called, so the user knows that only the
    /// notice leaves the list and the Windows value is kept.
    /// </summary>
    private const string DiscardConfirmMessage =
        "No revierte el cambio: el valor se queda como está en Windows. " +
        "Solo se elimina el aviso de la lista.";

    private readonly ISafetyNetService _safety;
    private readonly IProcessActions _actions;
    private readonly IUserDialogs _dialogs;
    /// <summary>
    /// May be null; EnsureElevated then lets every creation attempt through.
    /// </summary>
    private readonly Platform.IElevationService? _elevation;

    private IReadOnlyList<RestorePointInfo> _restorePoints = Array.Empty<RestorePointInfo>();
    private bool _hasLoaded;

    /// <summary>
    /// May be null; LoadJournalAsync and DiscardSelectedAsync then return at once.
    /// </summary>
    private readonly IRollbackJournal? _journal;
    private IReadOnlyList<PendingJournalEntryViewModel> _pendingEntries =
        Array.Empty<PendingJournalEntryViewModel>();
    /// <summary>
    /// Set on the UI thread only after a successful journal read; a failed read leaves it as it
    /// was.
    /// </summary>
    private bool _journalLoaded;
    /// <summary>
    /// Holds the last journal load error; a successful read clears it.
    /// </summary>
    private string _journalStatusText = string.Empty;

    public SafetyViewModel(ISafetyNetService safety, IProcessActions actions, IUserDialogs dialogs,
        IAppLogger logger, Platform.IElevationService? elevation = null,
        IRollbackJournal? journal = null, IUiDispatcher? dispatcher = null)
        : base(logger, dispatcher)
    {
        _safety = safety ?? throw new ArgumentNullException(nameof(safety));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _elevation = elevation;
        _journal = journal;

        // Reload runs through RunExclusiveAsync, with ShowLoadError given as the exception
        // callback.
        RefreshCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(LoadAsync, "Error al cargar puntos de restauración:", ct, ex => ShowLoadError(ex)));

        CreateCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(CreateRestorePointAsync, "No se pudo crear el punto de restauración:", ct, ex => ShowCreateError(ex)));

        OpenWizardCommand = CreateGuardedCommand(OpenWizard);

        // No exception callback here, because LoadJournalAsync catches read failures itself and
        // puts them in JournalStatusText, letting only cancellation escape.
        RefreshJournalCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(LoadJournalAsync, "Error al cargar los cambios pendientes:", ct));

        SelectObsoleteCommand = CreateGuardedCommand(SelectObsolete);

        // Built directly rather than through CreateGuardedCommand because its can-execute also
        // needs at least one selected row. PendingEntries and OnRowSelectionChanged call
        // NotifyCanExecuteChanged to keep it current.
        DiscardSelectedCommand = new AsyncRelayCommand(ct =>
            RunExclusiveAsync(DiscardSelectedAsync, "No se pudo descartar:", ct,
                ex => ShowDiscardError(ex)), ()
            => !IsExecuting && SelectedCount > 0);
        TrackCommand(DiscardSelectedCommand);
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand CreateCommand { get; }
    public IRelayCommand OpenWizardCommand { get; }

    public IReadOnlyList<RestorePointInfo> RestorePoints
    {
        get => _restorePoints;
        private set => SetProperty(ref _restorePoints, value);
    }

    public bool HasLoaded
    {
        get => _hasLoaded;
        private set => SetProperty(ref _hasLoaded, value);
    }

    /// <summary>
    /// Loads only while HasLoaded is false; later activations return a completed task, and
    /// RefreshCommand is what reloads. Unlike RefreshCommand, no exception callback is passed.
    /// </summary>
    public Task ActivateAsync(CancellationToken cancellationToken)
    {
        if (HasLoaded)
        {
            return Task.CompletedTask;
        }

        return RunExclusiveAsync(LoadAsync, "Error al cargar puntos de restauración:", cancellationToken);
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // The listing runs on a thread-pool thread, and ConfigureAwait(true) resumes on the
        // calling context before RestorePoints and HasLoaded are set.
        RestorePoints = await Task.Run(() => _safety.ListRestorePointsAsync(ct), ct).ConfigureAwait(true);
        HasLoaded = true;
        // Los avisos se cargan después: si este segundo paso falla, no tapa los
        // puntos de restauración que ya se han cargado.
        await LoadJournalAsync(ct).ConfigureAwait(true);
    }

    private void ShowLoadError(Exception ex)
    {
        _dialogs.Error("Puntos de restauración",
            "Error al cargar puntos de restauración: " + ex.Message);
    }

    /// <summary>
    /// Returns true when creation may proceed. When not elevated, it sets StatusText and offers a
    /// restart as administrator, then returns false whether or not the user accepts, so the current
    /// attempt is dropped either way.
    /// </summary>
    private bool EnsureElevated(string reason)
    {
        // Sin servicio de elevación no se bloquea.
        if (_elevation is null || _elevation.IsElevated)
        {
            return true;
        }

        StatusText = "Permisos insuficientes: crear puntos de restauración requiere privilegios de Administrador.";
        if (_dialogs.Confirm("Elevación Requerida", $"{reason}\n\n¿Deseas reiniciar la aplicación como Administrador ahora?"))
        {
            _elevation.RestartAsAdmin();
        }

        return false;
    }

    /// <summary>
    /// Returns quietly if elevation is refused. Otherwise it creates a ManualCheckpoint point,
    /// reports its sequence number and description, then calls LoadAsync so the new point and the
    /// journal both show.
    /// </summary>
    private async Task CreateRestorePointAsync(CancellationToken ct)
    {
        if (!EnsureElevated("Crear un punto de restauración del sistema (VSS) requiere permisos de Administrador."))
        {
            return;
        }

        RestorePointInfo created = await _safety.CreateRestorePointAsync(
            "Punto Manual JaldeZo GUI",
            RestorePointType.ManualCheckpoint,
            ct);

        _dialogs.Info("Punto Creado",
            $"Punto de restauración creado con éxito:\n\nSecuencia #{created.SequenceNumber}\n{created.Description}");
        await LoadAsync(ct);
    }

    private void ShowCreateError(Exception ex)
    {
        _dialogs.Error("Error",
            "No se pudo crear el punto de restauración: " + ex.Message +
            "\nVerifica que la protección del sistema esté activa en el disco C:.");
    }

    /// <summary>
    /// Launches rstrui.exe from the system directory. A failure is logged and shown as a warning
    /// instead of reaching the command.
    /// </summary>
    private void OpenWizard()
    {
        try
        {
            _actions.StartShell(System.IO.Path.Combine(Environment.SystemDirectory, "rstrui.exe"));
        }
        catch (Exception ex)
        {
            Logger.Warn("No se pudo abrir rstrui.exe", ex);
            _dialogs.Warning("Restauración",
                "Error al abrir el Asistente de Restauración: " + ex.Message);
        }
    }

    // ---- Cambios pendientes de revertir (IRollbackJournal) ----

    public IAsyncRelayCommand RefreshJournalCommand { get; }
    public IRelayCommand SelectObsoleteCommand { get; }
    public IAsyncRelayCommand DiscardSelectedCommand { get; }

    /// <summary>False si no se ha inyectado el journal (parámetro opcional del
    /// constructor).</summary>
    public bool HasJournal => _journal is not null;

    public IReadOnlyList<PendingJournalEntryViewModel> PendingEntries
    {
        get => _pendingEntries;
        private set
        {
            // Dependent values are raised only when the reference changes. Each journal load
            // assigns a new array, so a reload always notifies.
            if (!SetProperty(ref _pendingEntries, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasPending));
            OnPropertyChanged(nameof(IsPendingEmpty));
            OnPropertyChanged(nameof(HasObsolete));
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(PendingSummary));
            DiscardSelectedCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// These values are computed from the current rows on every read, which is why changes are
    /// signalled with OnPropertyChanged instead of stored.
    /// </summary>
    public bool HasPending => _pendingEntries.Count > 0;

    /// <summary>Se muestra el aviso de «nada pendiente» solo si hay journal y ya se
    /// ha leído al menos una vez.</summary>
    public bool IsPendingEmpty => HasJournal && _journalLoaded && _pendingEntries.Count == 0;

    public bool HasObsolete => _pendingEntries.Any(e => e.IsObsolete);
    public int SelectedCount => _pendingEntries.Count(e => e.IsSelected);

    public string EmptyJournalText => "No hay cambios pendientes de revertir";

    /// <summary>El resumen de abajo de la lista; vacío mientras no haya nada que
    /// decir, para no repetirse con el aviso de lista vacía.</summary>
    public string PendingSummary
    {
        get
        {
            if (_pendingEntries.Count == 0)
            {
                return string.Empty;
            }

            // With 5 rows of which 2 are selected, this gives "5 cambio(s) pendiente(s) de
            // revertir, 2 seleccionado(s).".
            return $"{_pendingEntries.Count} cambio(s) pendiente(s) de revertir, {SelectedCount} seleccionado(s).";
        }
    }

    public string JournalStatusText
    {
        get => _journalStatusText;
        private set => SetProperty(ref _journalStatusText, value);
    }

    /// <summary>
    /// Reads pending entries off the UI thread and builds one row per entry wired to
    /// OnRowSelectionChanged. It then swaps the list in through DispatchToUiAsync, which is why
    /// ConfigureAwait(false) is fine: every property write happens inside the dispatch.
    /// </summary>
    private async Task LoadJournalAsync(CancellationToken ct)
    {
        if (_journal is null)
        {
            return;
        }

        IReadOnlyList<RollbackEntry> pending;
        try
        {
            pending = await Task.Run(() => _journal.GetPendingAsync(null, ct), ct)
                .ConfigureAwait(false);
            PendingJournalEntryViewModel[] rows = pending.Select(e =>
                new PendingJournalEntryViewModel(e, OnRowSelectionChanged)).ToArray();
            await DispatchToUiAsync(() =>
            {
                _journalLoaded = true;
                JournalStatusText = string.Empty;
                PendingEntries = rows;
                // Raised here as well, since _journalLoaded is a plain field with no notification
                // of its own.
                OnPropertyChanged(nameof(IsPendingEmpty));
            }, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller instead of being reported as a load failure.
            throw;
        }
        catch (Exception ex)
        {
            // Un fallo al leer la lista se comunica como «no se pudo cargar», no
            // como «nada pendiente de revertir». La cuadrícula se queda como estaba.
            Logger.Warn("No se pudo leer la lista de cambios pendientes", ex);
            // Posted with CancellationToken.None so the message reaches the UI regardless of the
            // operation's token; the existing rows and _journalLoaded stay untouched.
            await DispatchToUiAsync(
                () => JournalStatusText = "No se pudo cargar la lista de cambios pendientes: " + ex.Message,
                CancellationToken.None).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Each row calls this when its selection changes; it re-raises only the selection-dependent
    /// values and the discard command's can-execute.
    /// </summary>
    private void OnRowSelectionChanged(PendingJournalEntryViewModel row)
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(PendingSummary));
        DiscardSelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Sets every row's selection to its obsolete flag, so rows that are not obsolete are cleared
    /// instead of being left selected.
    /// </summary>
    private void SelectObsolete()
    {
        foreach (PendingJournalEntryViewModel row in _pendingEntries)
        {
            row.IsSelected = row.IsObsolete;
        }
    }

    /// <summary>
    /// Collects the ids of selected rows and asks for confirmation, returning without change when
    /// none are selected or the user declines. The count shown is what DiscardAsync returns, not
    /// ids.Length. The journal is reloaded afterwards so the grid shows what remains.
    /// </summary>
    private async Task DiscardSelectedAsync(CancellationToken ct)
    {
        if (_journal is null)
        {
            return;
        }

        string[] ids = _pendingEntries.Where(e => e.IsSelected).Select(e => e.Id).ToArray();
        if (ids.Length == 0 || !_dialogs.Confirm("Descartar cambios pendientes", DiscardConfirmMessage))
        {
            return;
        }

        int discarded = await _journal.DiscardAsync(ids, ct).ConfigureAwait(true);
        _dialogs.Info("Cambios pendientes",
            $"Se descartaron {discarded} aviso(s) de la lista. Los valores se quedaron como estaban en Windows.");
        await LoadJournalAsync(ct).ConfigureAwait(true);
    }

    private void ShowDiscardError(Exception ex)
    {
        _dialogs.Error("Cambios pendientes",
            "No se pudo descartar los avisos seleccionados: " + ex.Message);
    }
}
