/*
 * Drives the debloat tab: it loads catalog items from the debloat service into `Items`, applies a
 * profile or the user's selection, restores selected items, and then reloads the list so each row
 * shows the new state. Every operation passes its service result to `DebloatReportBuilder`.
 * `Report` turns that report into the status text, log lines and, when the result is not a clean
 * success, a dialog. Pro state comes from `IProGate`. The Gamer profile and paid rows need an
 * unlock. Before anything is applied, selections go through three filters in order: Pro, protected
 * items, then Game Pass confirmation.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// ViewModel del módulo Debloat & Privacy (Purga Gamer/Debloat Lab).
/// </summary>
public sealed class DebloatViewModel : ViewModelBase, ITabViewModel
{
    private const string GamerFeature = "Purga Gamer Máxima";

    private readonly IWin11DebloatService _debloat;
    private readonly IUserDialogs _dialogs;
    private readonly IProGate _pro;

    /// <summary>
    /// Cleared and refilled with new row view models after every scan and every operation, so row
    /// selections do not survive a refresh.
    /// </summary>
    public ObservableCollection<DebloatItemViewModel> Items { get; } = new();

    // Elementos cuya desinstalación quiebra Xbox / Game Pass / Microsoft Store: se confirman
    // explícitamente antes de aplicar.
    private static readonly HashSet<string> GamePassSensitiveKeys = new(StringComparer.Ordinal)
    {
        "bloatware.xbox"
    };

    public DebloatViewModel(IWin11DebloatService debloat, IUserDialogs dialogs, IProGate pro, IAppLogger logger, IUiDispatcher? ui = null)
        : base(logger, ui)
    {
        _debloat = debloat ?? throw new ArgumentNullException(nameof(debloat));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _pro = pro ?? throw new ArgumentNullException(nameof(pro));
        StatusText = "Presiona 'Escanear Estado' o selecciona un perfil predefinido para purgar Windows.";

        // The three properties read `_pro` directly and cache nothing, so raising change
        // notifications on the UI dispatcher is enough to refresh the lock, the badge and the
        // Gamer button label.
        _pro.Changed += (_, _) => DispatchToUi(() =>
        {
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(ShowProLock));
            OnPropertyChanged(nameof(GamerButtonText));
        });

        // Todos los comandos son async a través del guard: ejecutan exclusivos, una
        // excepción se reporta por el log y el CanExecute se reevalúa siempre.
        ScanCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(LoadAsync, "Error al escanear ajustes:", ct));

        // Each apply or restore command pairs its operation with its own error prefix, so a thrown
        // exception is logged under the operation that caused it.
        ApplyRecommendedCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(
                c => ApplyProfileAsync(DebloatProfile.RecommendedSafe, "Modo Seguro Recomendado", c),
                "Error al aplicar Modo Seguro Recomendado:", ct));

        ApplyGamerCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(ApplyGamerAsync,
                "Error al aplicar Purga Gamer Máxima:", ct));

        ApplySelectedCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(ApplySelectedAsync,
                "Error al aplicar seleccionados:", ct));

        RestoreSelectedCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(RestoreSelectedAsync,
                "Error al restaurar seleccionados:", ct));

        // Selection helpers are synchronous: they only toggle `IsSelected` on existing rows and
        // never call the service.
        SelectPendingCommand = CreateGuardedCommand(SelectPending);
        DeselectAllCommand = CreateGuardedCommand(DeselectAll);
    }

    public IAsyncRelayCommand ScanCommand { get; }
    public IAsyncRelayCommand ApplyRecommendedCommand { get; }
    public IAsyncRelayCommand ApplyGamerCommand { get; }
    public IAsyncRelayCommand ApplySelectedCommand { get; }
    public IAsyncRelayCommand RestoreSelectedCommand { get; }
    public IRelayCommand SelectPendingCommand { get; }
    public IRelayCommand DeselectAllCommand { get; }

    public bool IsPro => _pro.IsPro;

    /// <summary>Candado visible mientras no hay versión Pro.</summary>
    public bool ShowProLock => !_pro.IsPro;

    public string GamerButtonText => ProLabel.Format(
        _pro.IsPro ? "Purga Gamer Máxima (Tweaks Extremos)" : GamerFeature,
        _pro.IsPro);

    /// <summary>
    /// Scans only when the list is empty. Returning to the tab after a load keeps the current rows
    /// and selections; the user must press Scan to re-read the state.
    /// </summary>
    public Task ActivateAsync(CancellationToken cancellationToken)
    {
        if (Items.Count > 0)
        {
            return Task.CompletedTask;
        }

        return ScanCommand.ExecuteAsync(null);
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        StatusText = "Escaneando catálogo de privacidad y purga del sistema...";
        var items = await RefreshItemsAsync(ct);

        // A row counts as already purged when its status is `Disabled`. For example, 40 rows with
        // 12 disabled give "Se detectaron 40 componentes… (12 purgados / optimizados)".
        var appliedCount = items.Count(x => x.CurrentStatus == DebloatItemStatus.Disabled);
        StatusText = $"Se detectaron {items.Count} componentes de optimización ({appliedCount} purgados / optimizados).";
    }

    private async Task<IReadOnlyList<DebloatItem>> RefreshItemsAsync(CancellationToken ct)
    {
        // El escaneo (incluida la lectura por PowerShell del estado AppPackage) corre fuera
        // del hilo de UI; el reemplazo de la colección se marshalla de vuelta.
        var items = await _debloat.GetDebloatItemsAsync(ct).ConfigureAwait(false);
        // Row view models are built off the UI thread, so the dispatched block only swaps the
        // collection contents.
        var rows = items.Select(item => new DebloatItemViewModel(item)).ToList();

        await DispatchToUiAsync(() =>
        {
            Items.Clear();
            foreach (var row in rows)
            {
                Items.Add(row);
            }
        }, ct).ConfigureAwait(false);

        // Returns the raw models rather than the rows so callers such as `LoadAsync` can count
        // statuses.
        return items;
    }

    private async Task ApplyProfileAsync(DebloatProfile profile, string label, CancellationToken ct)
    {
        StatusText = $"Aplicando {label}... Se creará un punto de restauración automático.";

        // The service result supplies `ItemsApplied` twice: once in the success text and once as
        // `done`. A result that applies nothing but has failures therefore becomes a Failure
        // report.
        var result = await _debloat.ApplyProfileAsync(profile, ct);
        var report = DebloatReportBuilder.Build(
            label, "aplicar", "aplicados",
            $"{label} completado: {result.ItemsApplied} ajustes aplicados con éxito.",
            result.ItemsApplied, result);
        // Reporting comes before the refresh so the user sees the outcome even if the rescan is
        // slow. If the service throws, neither step runs and the guarded command handles the
        // error.
        Report(report, label);
        await RefreshItemsAsync(ct);
    }

    private async Task ApplyGamerAsync(CancellationToken ct)
    {
        // La Purga Gamer es Pro: sin desbloqueo no aplica nada (ni invoca al servicio).
        if (!await _pro.EnsureProUnlockedAsync(GamerFeature, ct))
        {
            // A declined or failed unlock leaves the status text unchanged and never calls the
            // service.
            return;
        }

        await ApplyProfileAsync(DebloatProfile.GamerAggressive, GamerFeature, ct);
    }

    /// <summary>
    /// Filas que requieren Pro: ajustes de IA/Copilot, paquetes de apps y
    /// purga avanzada que también entra en la Purga Gamer Máxima.
    /// </summary>
    private static bool RequiresPro(DebloatItemViewModel item) =>
        item.Model.Category == DebloatCategory.AiCopilot ||
        item.Model.ItemType == DebloatItemType.AppPackage ||
        (item.Model.IncludedInAggressive && !item.Model.IncludedInRecommended);

    private async Task ApplySelectedAsync(CancellationToken ct)
    {
        // The selection is copied up front so the later filters can narrow it without touching the
        // rows.
        var selected = Items.Where(x => x.IsSelected).ToList();
        if (selected.Count == 0)
        {
            _dialogs.Info("Sin Selección", "Por favor selecciona al menos un elemento para aplicar.");
            return;
        }

        if (!_pro.IsPro)
        {
            // Versión libre: solo tweaks sin Pro. El resto (Copilot, paquetes de apps,
            // purga avanzada) es Pro: si hay selección de pago se pide el desbloqueo; sin él
            // se sigue solo con lo libre, y tras un desbloqueo válido con todo lo elegido.
            var proItems = selected.Where(RequiresPro).ToList();
            // `EnsureProUnlockedAsync` is only called when paid rows are selected. A free-only
            // selection never prompts.
            if (proItems.Count > 0 && !await _pro.EnsureProUnlockedAsync(GamerFeature, ct))
            {
                // With 5 selected, of which 2 need Pro, a refused unlock continues with the 3 free
                // rows. If every selected row needs Pro, the method returns silently.
                selected = selected.Except(proItems).ToList();
                if (selected.Count == 0)
                {
                    return;
                }
            }
        }

        // Protected rows are removed, with a warning, before the Game Pass prompt, so the prompt
        // only lists rows that would actually be applied.
        selected = ExcludeProtected(selected);
        selected = ConfirmGamePassSensitive(selected);
        // Filtering can empty the selection; in that case the service is not called and no report
        // is shown.
        if (selected.Count == 0)
        {
            return;
        }

        StatusText = $"Aplicando {selected.Count} elementos seleccionados...";
        var result = await _debloat.ApplySelectedDebloatItemsAsync(
            selected.Select(x => x.Key).ToList(), ct);
        var report = DebloatReportBuilder.Build(
            "Aplicación de seleccionados", "aplicar", "aplicados",
            $"{result.ItemsApplied} elementos aplicados con éxito.",
            result.ItemsApplied, result);
        Report(report, "Aplicar seleccionados");
        await RefreshItemsAsync(ct);
    }

    private async Task RestoreSelectedAsync(CancellationToken ct)
    {
        // Restore skips the Pro, protection and Game Pass filters: every selected key is sent back
        // to defaults.
        var selectedKeys = Items.Where(x => x.IsSelected).Select(x => x.Key).ToList();
        if (selectedKeys.Count == 0)
        {
            _dialogs.Info("Sin Selección", "Por favor selecciona al menos un elemento para restaurar.");
            return;
        }

        StatusText = $"Restaurando {selectedKeys.Count} elementos a valores por defecto...";
        var result = await _debloat.RestoreDebloatItemsAsync(selectedKeys, ct);
        // For restores, `done` is `ItemsRestored`, so "nothing restored but with errors" becomes a
        // Failure.
        var report = DebloatReportBuilder.Build(
            "Restauración", "restaurar", "restaurados",
            $"{result.ItemsRestored} elementos restaurados exitosamente.",
            result.ItemsRestored, result);
        Report(report, "Restaurar seleccionados");
        await RefreshItemsAsync(ct);
    }

    private List<DebloatItemViewModel> ExcludeProtected(List<DebloatItemViewModel> selected)
    {
        var protectedItems = selected.Where(x => x.IsProtected).ToList();
        if (protectedItems.Count == 0)
        {
            return selected;
        }

        _dialogs.Warning("Ajustes protegidos",
            "Estos ajustes están protegidos (son necesarios para Xbox, Game Pass o Microsoft Store) y no se aplicarán:\n• " +
            string.Join("\n• ", protectedItems.Select(x => x.Name)));

        return selected.Except(protectedItems).ToList();
    }

    private List<DebloatItemViewModel> ConfirmGamePassSensitive(List<DebloatItemViewModel> selected)
    {
        // Matches row keys against the ordinal set, so only exact keys such as "bloatware.xbox"
        // trigger the confirmation.
        var at_risk = selected.Where(x => GamePassSensitiveKeys.Contains(x.Key)).ToList();
        if (at_risk.Count == 0)
        {
            return selected;
        }

        var confirmed = _dialogs.Confirm(
            "Xbox / Game Pass",
            "Vas a quitar componentes de Xbox (" + string.Join(", ", at_risk.Select(x => x.Name)) + ").\n\n" +
            "Si pagas Xbox Game Pass o juegas títulos de Microsoft Store, puede dejar de funcionar la grabación, el chat de voz, los logros y la superposición.\n" +
            "Los servicios de Xbox y Gaming Services NO se tocan.\n\n" +
            "¿Seguro que quieres continuar?");

        // Declining removes only the at-risk rows; the rest of the selection is still applied.
        return confirmed ? selected : selected.Except(at_risk).ToList();
    }

    private void Report(DebloatReport report, string operation)
    {
        StatusText = report.Status;
        // The status line is logged at Info and each error and warning at Warn, so the log holds
        // the full detail that the dialog may truncate.
        Logger.Info($"Debloat - {operation}: {report.Status}");

        // El detalle entero (cada error y cada aviso, explicados) va al log; el diálogo es
        // la única superficie con detalle para el usuario y nunca repite el recuento.
        foreach (var error in report.Errors)
        {
            Logger.Warn($"Debloat - {operation} (error): {error}");
        }

        foreach (var warning in report.Warnings)
        {
            Logger.Warn($"Debloat - {operation} (aviso): {warning}");
        }

        // A success only updates the status text and the log; no dialog is shown.
        if (report.Kind == DebloatOutcomeKind.Success)
        {
            return;
        }

        var message = DebloatReportBuilder.DialogMessage(report, Logger.LogLocation);

        // A total failure uses the error dialog and a partial result uses the warning dialog. Both
        // show the same message layout.
        if (report.Kind == DebloatOutcomeKind.Failure)
        {
            _dialogs.Error("Debloat: no se pudo completar", message);
        }
        else
        {
            _dialogs.Warning("Debloat: resultado parcial", message);
        }
    }

    private void SelectPending()
    {
        foreach (var item in Items)
        {
            // Assigns rather than sets, so rows not selectable by default are unchecked even if
            // the user had checked them.
            item.IsSelected = item.IsSelectableByDefault;
        }

        // The count is taken after the loop and reflects exactly the rows just marked.
        StatusText = $"Se seleccionaron {Items.Count(x => x.IsSelected)} ajustes pendientes de purgar.";
    }

    private void DeselectAll()
    {
        foreach (var item in Items)
        {
            item.IsSelected = false;
        }

        StatusText = "Se han desmarcado todas las casillas.";
    }
}
