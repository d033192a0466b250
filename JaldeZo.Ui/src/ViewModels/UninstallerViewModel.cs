/*
 * Lists installed applications and runs standard or deep uninstalls on the one the user selects. A
 * load clears the lists and streams discovered apps in batches into _allApps and VisibleApps
 * through the UI dispatcher. Rows that have no size but do have an install location go into a
 * channel. A background loop reads that channel and writes each measured size back on the UI side.
 * VisibleApps is a filtered, sortable view of _allApps: the search text rebuilds it, and SortBy
 * reorders it. Each uninstall flow confirms with the user first, and on success the list is
 * reloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.Uninstall;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Uninstaller: streaming app discovery, background size calculation, filtering/sorting, and the standard /
/// deep uninstall flows. App discovery and size calculation run in the background and stream results into
/// the collections off the UI thread.
/// </summary>
public sealed class UninstallerViewModel : ViewModelBase, ITabViewModel
{
    /// <summary>
    /// Number of rows collected before each UI dispatch. For example, 25 apps are flushed as 10, 10
    /// and then the last 5.
    /// </summary>
    private const int BatchSize = 10;
    /// <summary>
    /// These four names are the member paths that SortBy accepts. Any other path leaves the list
    /// unchanged.
    /// </summary>
    private const string SizeColumn = "SizeBytes";
    private const string DriveColumn = "InstalledDrive";
    private const string NameColumn = "DisplayName";
    private const string ExecutionsColumn = "ExecutionCount";
    private readonly List<AppViewModel> _allApps = new();
    private readonly IUninstallerService _uninstaller;
    private readonly IUninstallPurgeRunner _purge;
    private readonly IProGate _pro;
    private readonly IUserDialogs _dialogs;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Becomes true only as the last step of a successful load, and ActivateAsync reloads for as
    /// long as it is false.
    /// </summary>
    private bool _loadCompleted;
    private string _searchText = string.Empty;
    private AppViewModel? _selectedApp;
    private string? _sortMember;
    private bool _sortDescending;
    /// <summary>
    /// Holds the most recent load, so a new reload waits for the previous one to finish before
    /// starting.
    /// </summary>
    private Task _loadTask = Task.CompletedTask;
    /// <summary>
    /// True only while LoadAsync runs. ReloadAsync uses it to cancel the running load first.
    /// </summary>
    private bool _isLoading;

    public UninstallerViewModel(
        IUninstallerService uninstaller,
        IUninstallPurgeRunner purge,
        IProGate pro,
        IUserDialogs dialogs,
        IUiDispatcher ui,
        IAppLogger logger)
        : base(logger, ui)
    {
        _uninstaller = uninstaller ?? throw new ArgumentNullException(nameof(uninstaller));
        _purge = purge ?? throw new ArgumentNullException(nameof(purge));
        _pro = pro ?? throw new ArgumentNullException(nameof(pro));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        StatusText = "Cargando aplicaciones instaladas y calculando pesos en disco...";

        // Re-raises the two Pro-dependent properties through DispatchToUi, so bindings to IsPro
        // and the deep button label refresh when the gate changes.
        _pro.Changed += (_, _) => DispatchToUi(() =>
        {
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(DeepButtonText));
        });

        ReloadCommand = CreateGuardedCommand(ReloadAsync);
        // Can run only when an app is selected and no operation is executing. SelectedApp calls
        // NotifyGuardedCommands so this condition is checked again when the selection changes.
        UninstallStandardCommand = new AsyncRelayCommand(
            ct => RunExclusiveAsync(StandardAsync, "Error durante la desinstalación estándar:", ct,
                e => _dialogs.Error("Error", "Error durante la desinstalación estándar: " + e.Message)),
            () => SelectedApp is not null && IsNotExecuting);
        UninstallDeepCommand = new AsyncRelayCommand(
            ct => RunExclusiveAsync(DeepAsync, "Error durante la desinstalación quirúrgica:", ct,
                e => _dialogs.Error("Error", "Error durante la desinstalación quirúrgica: " + e.Message)),
            () => SelectedApp is not null && IsNotExecuting);
        // Enabled only while an operation is executing.
        var cancel = new RelayCommand(CancelCurrent, () => IsExecuting);
        CancelOperationCommand = cancel;

        TrackCommand(cancel);
        TrackCommand(UninstallStandardCommand);
        TrackCommand(UninstallDeepCommand);
    }

    /// <summary>Currently displayed, filtered, and sorted applications.</summary>
    public System.Collections.ObjectModel.ObservableCollection<AppViewModel> VisibleApps { get; } = new();

    public IAsyncRelayCommand ReloadCommand { get; }

    public IAsyncRelayCommand UninstallStandardCommand { get; }

    public IAsyncRelayCommand UninstallDeepCommand { get; }

    public IRelayCommand CancelOperationCommand { get; }

    public AppViewModel? SelectedApp
    {
        get => _selectedApp;
        set
        {
            if (SetProperty(ref _selectedApp, value))
            {
                NotifyGuardedCommands();
            }
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // A null value is stored as empty, so Matches never trims null. Every real change
            // refilters the list.
            if (SetProperty(ref _searchText, value ?? string.Empty))
            {
                ApplyFilter();
            }
        }
    }

    public string? SortMember
    {
        get => _sortMember;
        private set => SetProperty(ref _sortMember, value);
    }

    public bool SortDescending
    {
        get => _sortDescending;
        private set => SetProperty(ref _sortDescending, value);
    }

    public bool IsPro => _pro.IsPro;

    public string DeepButtonText => ProLabel.Format("Desinstalación Quirúrgica", _pro.IsPro);

    /// <summary>
    /// Runs when the Uninstaller tab is shown. One-shot: a load already completed (this session) is never
    /// redone by tab switches. A load cancelled mid-flight (or that failed) is retried as soon as the tab is
    /// shown again — the uninstall list must never stay blank because of a cancellation.
    /// </summary>
    public Task ActivateAsync(CancellationToken cancellationToken) =>
        _loadCompleted ? Task.CompletedTask : ReloadAsync(cancellationToken);

    /// <summary>
    /// The sizing loop of the latest load. Each load replaces it, and the load itself does not
    /// await it.
    /// </summary>
    public Task SizeCalculationTask { get; private set; } = Task.CompletedTask;

    private async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        if (_isLoading)
        {
            CancelCurrent();
        }

        // Serialize load lifecycles so a cancelled older load cannot flip _isLoading off while a replacement
        // load is still running.
        await _loadTask.ConfigureAwait(true);
        _loadTask = RunExclusiveAsync(
            LoadAsync,
            "Error:",
            cancellationToken,
            e => _dialogs.Warning("Desinstalador", "Error al descubrir aplicaciones: " + e.Message));
        await _loadTask.ConfigureAwait(true);
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        _isLoading = true;
        // The channel is unbounded, so the producer's TryWrite calls never wait on the sizing
        // consumer.
        var sizeQueue = Channel.CreateUnbounded<AppViewModel>();
        try
        {
            // Cleared before the lists are emptied, so a cancelled or failed load leaves it false
            // and the next activation retries.
            _loadCompleted = false;
            await _ui.InvokeAsync(
                () =>
                {
                    _allApps.Clear();
                    VisibleApps.Clear();
                    SelectedApp = null;
                    StatusText = "Escaneando registro y descubriendo aplicaciones instaladas en tiempo real...";
                },
                ct).ConfigureAwait(false);

            // Sizing starts before discovery, so sizes are measured while later apps are still
            // streaming in.
            SizeCalculationTask = Task.Run(() => CalculateSizesAsync(sizeQueue.Reader, ct), ct);
            await StreamAppsAsync(sizeQueue.Writer, ct).ConfigureAwait(false);
            await _ui.InvokeAsync(
                () =>
                {
                    // The total counts only sizes known at this moment. Sizes measured later by
                    // the background loop do not change this text.
                    var total = _allApps.Sum(a => a.SizeBytes);
                    SortMember = SizeColumn;
                    SortDescending = true;
                    StatusText = $"{_allApps.Count} aplicaciones detectadas ({AppViewModel.FormatBytes(total)} en total). " +
                                 "Lista cargada sin bloqueos.";
                    _loadCompleted = true;
                },
                ct).ConfigureAwait(false);
        }
        finally
        {
            // Completing the writer in finally lets ReadAllAsync in CalculateSizesAsync finish
            // once the queue drains, whether the load succeeded, failed or was cancelled.
            sizeQueue.Writer.TryComplete();
            _isLoading = false;
        }
    }

    private async Task StreamAppsAsync(
        ChannelWriter<AppViewModel> sizeQueue,
        CancellationToken ct)
    {
        var batch = new List<AppViewModel>(BatchSize);
        await foreach (var app in _uninstaller.EnumerateAppsAsync(ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            var row = ToRow(app);
            batch.Add(row);
            // Only rows without a positive estimate are measured. For example, a null
            // EstimatedSizeBytes becomes 0, and the row is queued only if it has an install
            // location.
            if (row.SizeBytes <= 0 && !string.IsNullOrWhiteSpace(app.InstallLocation))
            {
                sizeQueue.TryWrite(row);
            }

            if (batch.Count >= BatchSize)
            {
                await FlushBatchAsync(batch, ct).ConfigureAwait(false);
            }
        }

        // Flushes the last partial batch, which holds fewer than BatchSize rows.
        await FlushBatchAsync(batch, ct).ConfigureAwait(false);
    }

    private async Task FlushBatchAsync(
        List<AppViewModel> batch,
        CancellationToken ct)
    {
        if (batch.Count == 0)
        {
            return;
        }

        // Copies the rows into an array before the shared list is cleared for reuse, so the UI
        // delegate works on its own copy.
        var rows = batch.ToArray();
        batch.Clear();
        await _ui.InvokeAsync(
            () =>
            {
                _allApps.AddRange(rows);
                // New rows pass through the current search filter, so typing during a load is
                // respected. They are appended in discovery order, not sorted.
                foreach (var item in rows.Where(Matches))
                {
                    VisibleApps.Add(item);
                }

                StatusText = $"{_allApps.Count} aplicaciones detectadas... Cargando en streaming.";
            },
            ct).ConfigureAwait(false);
    }

    private async Task CalculateSizesAsync(
        ChannelReader<AppViewModel> reader,
        CancellationToken ct)
    {
        try
        {
            // The loop ends when the writer is completed and every queued row has been read.
            await foreach (var row in reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    var size = await _uninstaller.CalculateDirectorySizeBytesAsync(row.App.InstallLocation, ct)
                        .ConfigureAwait(false);
                    // A result of 0 or less keeps the row's existing value.
                    if (size > 0)
                    {
                        // SizeBytes is assigned through the dispatcher, on the same side that
                        // created the rows.
                        await _ui.InvokeAsync(() => row.SizeBytes = size, ct);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Keep the recoverable loop resilient: one unreadable directory should not stop
                    // size updates for the rest of the uninstall list.
                    Logger.Warn($"Error controlado calculando tamaño de {row.DisplayName}", ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Fills in defaults for missing data: size 0, version "N/A", a fixed publisher text, a fixed
    /// last-used text and execution count 0.
    /// </summary>
    private static AppViewModel ToRow(InstalledApp app) => new()
    {
        App = app,
        InstalledDrive = DetectInstalledDrive(app),
        SizeBytes = app.EstimatedSizeBytes ?? 0L,
        FormattedSize = AppViewModel.FormatBytes(app.EstimatedSizeBytes ?? 0L),
        DisplayName = app.DisplayName,
        DisplayVersion = app.DisplayVersion ?? "N/A",
        Publisher = app.Publisher ?? "Desconocido",
        LastUsedFormatted = app.LastUsed?.ToShortDateString() ?? "No registrado",
        ExecutionCount = app.ExecutionCount ?? 0,
    };

    private static string DetectInstalledDrive(InstalledApplication a)
    {
        if (!string.IsNullOrWhiteSpace(a.InstalledDrive))
        {
            return a.InstalledDrive.ToUpperInvariant();
        }

        if (!string.IsNullOrWhiteSpace(a.InstallLocation) && a.InstallLocation.Length >= 2 && a.InstallLocation[1] == ':')
        {
            return a.InstallLocation[..2].ToUpperInvariant();
        }

        if (!string.IsNullOrWhiteSpace(a.UninstallString)
            && !a.UninstallString.Contains("steam.exe", StringComparison.OrdinalIgnoreCase))
        {
            var m = Regex.Match(a.UninstallString, "([a-zA-Z]:)");
            if (m.Success)
            {
                return m.Value.ToUpperInvariant();
            }
        }

        return "C:";
    }

    /// <summary>
    /// The search text is trimmed and matched as a case-insensitive substring of the name or the
    /// publisher. An empty filter matches every row.
    /// </summary>
    private bool Matches(AppViewModel a)
    {
        var filter = _searchText.Trim();
        return filter.Length == 0
               || a.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
               || a.Publisher.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyFilter()
    {
        if (_allApps.Count == 0)
        {
            return; // nothing loaded yet; applies once the load finishes
        }

        // Rebuilds the visible rows from _allApps in load order, not in the current sort order.
        ReplaceVisible(_allApps.Where(Matches).ToList());
    }

    private void ReplaceVisible(IReadOnlyList<AppViewModel> items)
    {
        VisibleApps.Clear();
        foreach (var a in items)
        {
            VisibleApps.Add(a);
        }
    }

    /// <summary>Toggles ascending/descending sort by the given member path (column header click).</summary>
    public void SortBy(string memberPath)
    {
        // Sorts a snapshot of only the rows now visible. An empty view returns before any sort
        // state changes.
        var visible = VisibleApps.ToList();
        if (visible.Count == 0)
        {
            return;
        }

        var alreadyActive = SortMember == memberPath;
        // Size and execution count start descending, while drive and name start ascending.
        // Clicking the active column flips the direction. For example, clicking Size gives
        // descending, a second click gives ascending and a third gives descending again. Clicking
        // Name gives ascending, then descending.
        var descending = memberPath is SizeColumn or ExecutionsColumn
            ? !alreadyActive || !SortDescending
            : alreadyActive && !SortDescending;

        IEnumerable<AppViewModel>? sorted = memberPath switch
        {
            SizeColumn => descending
                ? visible.OrderByDescending(a => a.SizeBytes).ThenBy(a => a.DisplayName)
                : visible.OrderBy(a => a.SizeBytes <= 0 ? 1 : 0).ThenBy(a => a.SizeBytes).ThenBy(a => a.DisplayName),
            DriveColumn => descending
                ? visible.OrderByDescending(a => a.InstalledDrive).ThenByDescending(a => a.SizeBytes)
                : visible.OrderBy(a => a.InstalledDrive).ThenByDescending(a => a.SizeBytes),
            NameColumn => descending
                ? visible.OrderByDescending(a => a.DisplayName)
                : visible.OrderBy(a => a.DisplayName),
            ExecutionsColumn => descending
                ? visible.OrderByDescending(a => a.ExecutionCount)
                : visible.OrderBy(a => a.ExecutionCount),
            _ => null,
        };

        // An unrecognised member path leaves SortMember, SortDescending and the list unchanged.
        if (sorted is null)
        {
            return;
        }

        SortMember = memberPath;
        SortDescending = descending;
        ReplaceVisible(sorted.ToList());
    }

    private async Task StandardAsync(CancellationToken ct)
    {
        var selected = SelectedApp;
        if (selected is null)
        {
            _dialogs.Info("Ninguna Selección", "Por favor, selecciona una aplicación de la lista para desinstalar.");
            return;
        }

        var prompt = $"¿Confirmas la desinstalación estándar de:\n\n{selected.DisplayName} (v{selected.DisplayVersion})?\n\n" +
                     "Se ejecutará el desinstalador oficial del fabricante de forma 100% gratuita.";
        if (!_dialogs.Confirm("Confirmar Desinstalación Estándar (Gratis)", prompt))
        {
            return;
        }

        // The service takes an InstalledApp, so a row holding another kind of app is wrapped in a
        // new InstalledApp.
        var target = selected.App as InstalledApp ?? new InstalledApp(selected.App);
        StatusText = $"Ejecutando el desinstalador de {selected.DisplayName}… (puedes cancelar)";
        var result = await _uninstaller.ExecuteStandardUninstallAsync(target, ct);
        if (result.Success)
        {
            _dialogs.Info("Desinstalación Concluida", $"Desinstalación estándar de '{selected.DisplayName}' completada exitosamente.");
            // Calls LoadAsync directly instead of ReloadAsync, because this already runs inside
            // the exclusive operation, and rediscovers apps so the list reflects the uninstall.
            await LoadAsync(ct);
            return;
        }

        // Without an error message, the exit code becomes the text shown.
        var message = result.ErrorMessage ?? $"El proceso finalizó con código {result.ExitCode}";
        StatusText = message;
        _dialogs.Warning("Aviso de Desinstalación", "Aviso durante la desinstalación: " + message);
    }

    private async Task DeepAsync(CancellationToken ct)
    {
        // The Pro gate is checked before the selection, so without Pro no selection or
        // confirmation prompt appears.
        if (!await _pro.EnsureProUnlockedAsync("Desinstalación Quirúrgica y Purga de Registro", ct))
        {
            return;
        }

        var selected = SelectedApp;
        if (selected is null)
        {
            _dialogs.Info("Ninguna Selección", "Por favor, selecciona una aplicación de la lista para desinstalar.");
            return;
        }

        var prompt = $"¿Confirmas la desinstalación quirúrgica profunda de:\n\n{selected.DisplayName} (v{selected.DisplayVersion})?\n\n" +
                     "Se creará un punto de restauración, se ejecutará el desinstalador oficial y después podrás " +
                     "revisar la lista de residuos antes de enviarlos a cuarentena.";
        if (!_dialogs.Confirm("Confirmar Desinstalación Quirúrgica PRO", prompt))
        {
            return;
        }

        StatusText = $"Preparando la desinstalación quirúrgica de {selected.DisplayName}… (puedes cancelar)";
        var finished = false;
        // Progress messages are posted to the UI thread and can arrive after RunAsync has
        // returned.
        var progress = new ActionProgress<string>(message => _ui.Post(() =>
        {
            if (!finished)
            {
                StatusText = message; // a final outcome below is never overwritten by a late echo
            }
        }, Logger, nameof(DeepAsync)));
        UninstallPurgeOutcome outcome;
        try
        {
            outcome = await _purge.RunAsync(selected.App, progress, ct);
        }
        finally
        {
            // Set in finally so late progress messages are dropped whether RunAsync returns or
            // throws.
            finished = true;
        }

        // The list is reloaded only when leftovers were cleaned or none were found. For any other
        // status, the outcome message is shown and the list is kept.
        if (outcome.Status is UninstallPurgeStatus.LeftoversCleaned or UninstallPurgeStatus.NoLeftoversFound)
        {
            await LoadAsync(ct);
        }
        else
        {
            StatusText = outcome.Message;
        }
    }
}
