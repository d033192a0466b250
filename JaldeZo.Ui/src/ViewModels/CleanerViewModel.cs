/*
 * Runs the cleaning tab: it scans junk categories through ISystemCleaner, lets the user pick
 * categories, cleans them after a confirmation dialog, and analyses folder space on a chosen
 * drive. Each category item's PropertyChanged event feeds Recalculate and SyncSelectAllFromItems,
 * which keep the totals text and the SelectAll box in step with the items. Two flags stop the
 * SelectAll setter and the per-item handler from setting each other off. Async commands go through
 * RunExclusiveAsync, and property writes after each await are marshalled with DispatchToUiAsync.
 * ActivateAsync loads the fixed drives once and starts a first scan only while there are no items.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.Services;
using JaldeZo.Ui.Uninstall;

namespace JaldeZo.Ui.ViewModels;

/// <summary>Pestaña Limpieza: escaneo por categorías, limpieza segura (SystemCleaner) y análisis de espacio por carpetas.</summary>
public sealed class CleanerViewModel : ViewModelBase, ITabViewModel
{
    /// <summary>
    /// Fallback for ActiveDrive when nothing is selected; FormatDriveLabel turns it into "C:" for
    /// the capacity title.
    /// </summary>
    private const string DefaultDrive = @"C:\";

    private readonly ISystemCleaner _cleaner;
    private readonly IDriveCapacityProvider _drivesProvider;
    private readonly IProcessActions _actions;
    private readonly IUserDialogs _dialogs;

    private string? _selectedDrive;
    private LargeFolderItem? _selectedFolder;
    private double _driveUsagePercent;
    /// <summary>
    /// Set while ApplySelection writes IsSelected on every item, so the item handler does not
    /// recalculate once per item; ApplySelection recalculates a single time afterwards.
    /// </summary>
    private bool _suppressItemRecalculate;
    /// <summary>
    /// Set while SyncSelectAllFromItems writes SelectAll, so the setter does not push that value
    /// back onto every item.
    /// </summary>
    private bool _syncingSelectAll;

    public CleanerViewModel(ISystemCleaner cleaner, IDriveCapacityProvider drives, IProcessActions actions, IUserDialogs dialogs, IAppLogger logger, IUiDispatcher? ui = null)
        : base(logger, ui)
    {
        _cleaner = cleaner ?? throw new System.ArgumentNullException(nameof(cleaner));
        _drivesProvider = drives ?? throw new System.ArgumentNullException(nameof(drives));
        _actions = actions ?? throw new System.ArgumentNullException(nameof(actions));
        _dialogs = dialogs ?? throw new System.ArgumentNullException(nameof(dialogs));

        StatusText = "Listo para operar";

        // Each async command passes a log prefix to RunExclusiveAsync; clean, express and analyze
        // also show a dialog with the exception message on failure.
        ScanCommand = CreateGuardedCommand(ct => RunExclusiveAsync(ScanAsync, "Error:", ct));
        CleanSelectedCommand = CreateGuardedCommand(ct => RunExclusiveAsync(CleanSelectedAsync, "Error durante la limpieza:", ct,
            onError: e => _dialogs.Error("Error", $"Error durante la limpieza: {e.Message}")));
        ExpressCommand = CreateGuardedCommand(ct => RunExclusiveAsync(ExpressAsync, "Error durante la limpieza:", ct,
            onError: e => _dialogs.Error("Error", $"Error durante la limpieza: {e.Message}")));
        AnalyzeCommand = CreateGuardedCommand(ct => RunExclusiveAsync(AnalyzeAsync, "Error al analizar espacio en disco:", ct,
            onError: e => _dialogs.Warning("Analizador de espacio", $"Error al analizar espacio en disco: {e.Message}")));
        // OpenFolder is synchronous, so it is a plain RelayCommand that can run only with a folder
        // selected and IsNotExecuting true.
        var openFolder = new RelayCommand(OpenFolder, () => SelectedFolder is not null && IsNotExecuting);
        OpenFolderCommand = openFolder;
        TrackCommand(openFolder);
    }

    public IAsyncRelayCommand ScanCommand { get; }
    public IAsyncRelayCommand CleanSelectedCommand { get; }
    public IAsyncRelayCommand ExpressCommand { get; }
    public IAsyncRelayCommand AnalyzeCommand { get; }
    public IRelayCommand OpenFolderCommand { get; }

    private IReadOnlyList<CleaningCategoryItem> _items = System.Array.Empty<CleaningCategoryItem>();
    public IReadOnlyList<CleaningCategoryItem> Items
    {
        get => _items;
        private set
        {
            // The old list is captured before SetProperty overwrites _items, so its handlers can
            // be removed; nothing is re-wired when the same list is assigned again.
            var previous = _items;
            if (SetProperty(ref _items, value))
            {
                DetachItems(previous);
                AttachItems(value);
            }
        }
    }

    private IReadOnlyList<LargeFolderItem> _diskFolders = System.Array.Empty<LargeFolderItem>();
    public IReadOnlyList<LargeFolderItem> DiskFolders
    {
        get => _diskFolders;
        private set => SetProperty(ref _diskFolders, value);
    }

    private IReadOnlyList<string> _drives = System.Array.Empty<string>();
    public IReadOnlyList<string> Drives
    {
        get => _drives;
        private set => SetProperty(ref _drives, value);
    }

    public string? SelectedDrive
    {
        get => _selectedDrive;
        set
        {
            // A drive change refreshes the title and re-reads capacity for ActiveDrive, so a null
            // or blank selection shows the default drive.
            if (SetProperty(ref _selectedDrive, value))
            {
                OnPropertyChanged(nameof(DriveCapacityTitle));
                RefreshDriveCapacity(ActiveDrive);
            }
        }
    }

    public string DriveCapacityTitle => $"CAPACIDAD DISCO {FormatDriveLabel(ActiveDrive)}";

    private string ActiveDrive => !string.IsNullOrWhiteSpace(SelectedDrive) ? SelectedDrive! : DefaultDrive;

    /// <summary>
    /// "d:\" trims to "d:" and gives "D:"; "e" gives "E:"; "\" trims to empty and gives "C:".
    /// </summary>
    private static string FormatDriveLabel(string drive)
    {
        var trimmed = drive.Trim().TrimEnd('\\', '/');
        if (string.IsNullOrEmpty(trimmed)) return "C:";
        return trimmed.EndsWith(':') ? trimmed.ToUpperInvariant() : trimmed.ToUpperInvariant() + ":";
    }

    public LargeFolderItem? SelectedFolder
    {
        get => _selectedFolder;
        // Selection changes notify the guarded commands so availability tied to SelectedFolder can
        // be re-evaluated.
        set { if (SetProperty(ref _selectedFolder, value)) NotifyGuardedCommands(); }
    }

    private string _cleanableSpaceText = "0 B";
    public string CleanableSpaceText
    {
        get => _cleanableSpaceText;
        private set => SetProperty(ref _cleanableSpaceText, value);
    }

    private string _cleanableCountText = "Presiona 'Escanear Basura' para calcular";
    public string CleanableCountText
    {
        get => _cleanableCountText;
        private set => SetProperty(ref _cleanableCountText, value);
    }

    private string _driveUsageText = "Cargando...";
    public string DriveUsageText
    {
        get => _driveUsageText;
        private set => SetProperty(ref _driveUsageText, value);
    }

    public double DriveUsagePercent
    {
        get => _driveUsagePercent;
        private set => SetProperty(ref _driveUsagePercent, value);
    }

    /// <summary>
    /// Starts checked; it is only corrected from the items once a scan has produced a non-empty
    /// list.
    /// </summary>
    private bool _selectAll = true;
    public bool SelectAll
    {
        get => _selectAll;
        set
        {
            // Only a change that does not come from SyncSelectAllFromItems is applied to every
            // item.
            if (SetProperty(ref _selectAll, value) && !_syncingSelectAll)
                ApplySelection(_ => value);
        }
    }

    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        LoadDrives();
        // The scan runs only while Items is empty, so returning to the tab keeps earlier results.
        if (Items.Count == 0) await ScanCommand.ExecuteAsync(null);
    }

    private void LoadDrives()
    {
        // The drive list is read once; later activations skip the provider.
        if (Drives.Count > 0)
            return;

        try
        {
            Drives = _drivesProvider.GetFixedDriveRoots();

            // ??= assigns only when nothing is selected. If the value does not change (a drive was
            // already chosen, or the list is empty so null stays null), the setter does not
            // refresh capacity, so it is done here.
            var previousDrive = SelectedDrive;
            SelectedDrive ??= Drives.FirstOrDefault();
            if (string.Equals(previousDrive, SelectedDrive, System.StringComparison.Ordinal))
                RefreshDriveCapacity(ActiveDrive);
        }
        catch (System.Exception ex)
        {
            // A failure is only logged; the tab keeps working with an empty drive list.
            Logger.Warn("Error controlado en InitializeCleanerDrives", ex);
        }
    }

    private void AttachItems(IReadOnlyList<CleaningCategoryItem> items)
    {
        foreach (var item in items)
        {
            // Removing before adding stops one item from getting the handler twice if it is
            // attached again.
            item.PropertyChanged -= OnCategoryItemPropertyChanged;
            item.PropertyChanged += OnCategoryItemPropertyChanged;
        }
    }

    private void DetachItems(IReadOnlyList<CleaningCategoryItem> items)
    {
        foreach (var item in items)
            item.PropertyChanged -= OnCategoryItemPropertyChanged;
    }

    private void OnCategoryItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressItemRecalculate)
            return;

        // Only properties that change the totals or the SelectAll state trigger work.
        if (e.PropertyName is nameof(CleaningCategoryItem.IsSelected)
            or nameof(CleaningCategoryItem.SizeBytes)
            or nameof(CleaningCategoryItem.FileCount))
        {
            // When ShouldDispatchOnCurrentThread returns true, the update is posted with
            // DispatchToUi; otherwise it runs inline on the calling thread.
            if (ShouldDispatchOnCurrentThread())
                DispatchToUi(() => { Recalculate(); SyncSelectAllFromItems(); });
            else
            {
                Recalculate();
                SyncSelectAllFromItems();
            }
        }
    }

    private void SyncSelectAllFromItems()
    {
        // An empty list leaves SelectAll as it is, because All on an empty list would return true
        // and check the box.
        if (Items.Count == 0)
            return;

        var allSelected = Items.All(i => i.IsSelected);
        if (_selectAll != allSelected)
        {
            _syncingSelectAll = true;
            try { SelectAll = allSelected; }
            finally { _syncingSelectAll = false; }
        }
    }

    private void RefreshDriveCapacity(string driveRoot)
    {
        try
        {
            var capacity = _drivesProvider.GetCapacity(driveRoot);
            // A null capacity leaves the previous text, initially "Cargando...", in place.
            if (capacity is not null)
                SetDriveUsage(capacity.UsedBytes, capacity.TotalBytes, capacity.UsedPercent);
        }
        catch (System.Exception ex)
        {
            Logger.Warn("Error controlado en UpdateDriveCapacityDisplay", ex);
        }
    }

    private void SetDriveUsage(long used, long total, double percent)
    {
        // Percent uses F0, so 61.6 shows as "62% Ocupado".
        DriveUsageText = $"{CleaningCategoryItem.FormatBytes(used)} / {CleaningCategoryItem.FormatBytes(total)} ({percent:F0}% Ocupado)";
        DriveUsagePercent = percent;
    }

    private async Task ScanAsync(CancellationToken ct)
    {
        await DispatchToUiAsync(() =>
        {
            StatusText = "Escaneando objetivos de basura...";
            CleanableCountText = "Analizando rutas del sistema...";
        }, ct).ConfigureAwait(false);

        // Status messages from the cleaner are posted to the UI thread as they arrive.
        var progress = new ActionProgress<string>(status => DispatchToUi(() => StatusText = status));

        var scanned = await _cleaner.ScanJunkAsync(progress).ConfigureAwait(false);

        await DispatchToUiAsync(() =>
        {
            // Assigning Items moves the handlers to the new list, but the items raise no change
            // events themselves, so totals and SelectAll are computed here.
            Items = scanned;
            Recalculate();
            SyncSelectAllFromItems();
            StatusText = "Escaneo completado. Listo para purga segura.";
            RefreshDriveCapacity(ActiveDrive);
        }, ct).ConfigureAwait(false);
    }

    private void Recalculate()
    {
        // The filtered list is materialised once so both sums and the count come from the same
        // snapshot.
        var selected = Items.Where(i => i.IsSelected).ToList();
        CleanableSpaceText = CleaningCategoryItem.FormatBytes(selected.Sum(i => i.SizeBytes));
        // Two selected categories with 1200 and 35 files give "1,235 elementos seleccionados en 2
        // categorías"; N0 uses the current culture's group separator.
        CleanableCountText = $"{selected.Sum(i => i.FileCount):N0} elementos seleccionados en {selected.Count} categorías";
    }

    private void ApplySelection(System.Func<CleaningCategoryItem, bool> selector)
    {
        _suppressItemRecalculate = true;
        // finally clears the flag even if a setter throws, so later item changes still
        // recalculate.
        try { foreach (var item in Items) item.IsSelected = selector(item); }
        finally { _suppressItemRecalculate = false; }
        Recalculate();
        SyncSelectAllFromItems();
    }

    private Task ExpressAsync(CancellationToken ct)
    {
        // Selects exactly the items whose badge equals "100% Seguro" and deselects the rest, then
        // takes the normal clean path, confirmation included.
        ApplySelection(i => i.SafetyBadge == "100% Seguro");
        return CleanSelectedAsync(ct);
    }

    private async Task CleanSelectedAsync(CancellationToken ct)
    {
        // Selected categories with zero bytes are skipped; if none remain, the user is told and no
        // confirmation is shown.
        var targets = Items.Where(i => i.IsSelected && i.SizeBytes > 0).ToList();
        if (targets.Count == 0)
        {
            _dialogs.Info("Sin Elementos", "No hay elementos con datos seleccionados para limpiar.\nEjecuta un escaneo previo si aún no lo has hecho.");
            return;
        }

        var message = $"¿Deseas purgar de forma definitiva los elementos seleccionados?\n\n" +
                      $"Espacio estimado a liberar: {CleaningCategoryItem.FormatBytes(targets.Sum(i => i.SizeBytes))}\n" +
                      $"Categorías a procesar: {targets.Count}\n\n" +
                      $"Los archivos en uso por el sistema serán omitidos con seguridad.";

        // Declining leaves everything unchanged.
        if (!_dialogs.Confirm("Confirmar Purga Segura", message))
            return;

        await DispatchToUiAsync(() => StatusText = "Iniciando purga segura...", ct).ConfigureAwait(false);
        var progress = new ActionProgress<string>(status => DispatchToUi(() => StatusText = status));

        var report = await _cleaner.CleanJunkAsync(targets, progress).ConfigureAwait(false);

        // Totals are recomputed from the items, while the freed space and file counts shown come
        // from the returned report.
        await DispatchToUiAsync(() =>
        {
            Recalculate();
            SyncSelectAllFromItems();
            RefreshDriveCapacity(ActiveDrive);

            StatusText = $"Purga exitosa: {CleaningCategoryItem.FormatBytes(report.BytesFreed)} liberados.";
            _dialogs.Info("Limpieza Finalizada",
                $"Limpieza quirúrgica completada con éxito:\n\n" +
                $"   Espacio liberado: {CleaningCategoryItem.FormatBytes(report.BytesFreed)}\n" +
                $"   Archivos eliminados: {report.FilesDeleted:N0}\n" +
                $"   Archivos en uso omitidos: {report.ItemsSkipped:N0}");
        }, ct).ConfigureAwait(false);
    }

    private async Task AnalyzeAsync(CancellationToken ct)
    {
        // The drive is captured once, so the status messages and the analysis use the same drive
        // even if the selection changes during the await.
        var drive = ActiveDrive;
        await DispatchToUiAsync(() => StatusText = $"Analizando distribución de espacio en {drive}...", ct).ConfigureAwait(false);
        var progress = new ActionProgress<string>(status => DispatchToUi(() => StatusText = status));

        var (summary, folders) = await _cleaner.AnalyzeDriveSpaceAsync(drive, progress).ConfigureAwait(false);

        await DispatchToUiAsync(() =>
        {
            // The analysis summary also overwrites the capacity display for the drive that was
            // analysed.
            DiskFolders = folders;
            SetDriveUsage(summary.UsedBytes, summary.TotalBytes, summary.UsedPercent);
            StatusText = $"Análisis de espacio en {drive} finalizado.";
        }, ct).ConfigureAwait(false);
    }

    private void OpenFolder()
    {
        // No selection, or a folder that no longer exists, is ignored without a message.
        if (SelectedFolder is not { } folder || !Directory.Exists(folder.Path))
            return;

        try
        {
            _actions.OpenFolder(folder.Path);
        }
        catch (System.Exception ex)
        {
            // A failure to open the folder is logged with its path and shown as a warning, without
            // rethrowing.
            Logger.Warn($"No se pudo abrir la carpeta {folder.Path}", ex);
            _dialogs.Warning("Analizador de espacio", $"Error al abrir ubicación: {ex.Message}");
        }
    }
}
