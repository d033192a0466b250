using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Core.Tweaks;
using JaldeZo.Services.Optimizer.Tweaks;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Ui.Optimize;

/// <summary>
/// Panel «Ajustes aplicados» del hub Optimizar: los ajustes del catálogo con cambios pendientes en el
/// journal de reversión, y su reversión con <see cref="ITweakEngine.RevertAsync"/>.
/// </summary>
public sealed class AppliedTweaksViewModel : ViewModelBase
{
    private readonly ITweakCatalog _catalog;
    private readonly ITweakEngine _engine;
    private readonly IRollbackJournal _journal;
    private readonly IUserDialogs _dialogs;

    public AppliedTweaksViewModel(ITweakCatalog catalog, ITweakEngine engine, IRollbackJournal journal, IUserDialogs dialogs, IAppLogger logger, IUiDispatcher? ui = null)
        : base(logger, ui)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));

        RefreshCommand = CreateGuardedCommand(RefreshAsync);
        var revert = new AsyncRelayCommand<TweakAppliedItem>(
            item => RunExclusiveAsync(ct => RevertAsync(item, ct), "No se pudo revertir el ajuste:"),
            item => item is not null && IsNotExecuting);
        RevertCommand = revert;
        TrackCommand(revert);
    }

    /// <summary>Se lanza tras revertir un ajuste, para que el hub vuelva a leer su estado.</summary>
    public event EventHandler? Reverted;

    /// <summary>Ajustes con cambios registrados, el más reciente primero.</summary>
    public ObservableCollection<TweakAppliedItem> Items { get; } = new();

    public IAsyncRelayCommand RefreshCommand { get; }

    /// <summary>Revierte el ajuste pasado como parámetro.</summary>
    public IAsyncRelayCommand<TweakAppliedItem> RevertCommand { get; }

    /// <summary>Lee la lista al abrir la pestaña.</summary>
    public Task ActivateAsync(CancellationToken cancellationToken) => RefreshAsync(cancellationToken);

    /// <summary>Vuelve a leer el journal (tras aplicar un lote).</summary>
    public Task RefreshAsync(CancellationToken cancellationToken) =>
        RunExclusiveAsync(LoadAsync, "No se pudo leer los ajustes aplicados:", cancellationToken);

    private async Task LoadAsync(CancellationToken ct)
    {
        IReadOnlyList<RollbackEntry> pending = await _journal.GetPendingAsync(null, ct).ConfigureAwait(true);
        var byOrigin = pending.Where(e => e.Origin is not null)
            .GroupBy(e => e.Origin!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        var rows = new List<TweakAppliedItem>();
        foreach (TweakDefinition tweak in _catalog.All)
        {
            if (byOrigin.TryGetValue(ITweakEngine.OriginOf(tweak.Id), out List<RollbackEntry>? entries))
            {
                rows.Add(new TweakAppliedItem(tweak.Id, tweak.Title, OptimizeText.CategoryLabel(tweak.Category), tweak.Risk,
                    entries.Count, entries.Max(e => e.TimestampUtc)));
            }
        }

        await DispatchToUiAsync(() =>
        {
            Items.Clear();
            foreach (TweakAppliedItem row in rows.OrderByDescending(r => r.AppliedAtUtc)) Items.Add(row);
            StatusText = rows.Count == 0 ? "No hay ajustes aplicados por JaldeZo." : $"{rows.Count} ajustes aplicados se pueden revertir.";
        }, ct).ConfigureAwait(true);
    }

    private async Task RevertAsync(TweakAppliedItem? item, CancellationToken ct)
    {
        if (item is null || _catalog.All.FirstOrDefault(t => t.Id == item.Id) is not { } tweak)
            return;

        TweakRevertResult result = await _engine.RevertAsync(tweak, false, ct).ConfigureAwait(true);
        // Si Windows u otro programa cambió el valor, solo se fuerza con el permiso de la persona.
        if (result.Outcome == TweakOutcome.StateChanged &&
            _dialogs.Confirm("Revertir ajuste", result.Message + "\n\n¿Forzar la reversión de todos modos?"))
        {
            result = await _engine.RevertAsync(tweak, true, ct).ConfigureAwait(true);
        }

        if (!result.IsSuccess)
        {
            item.Warning = result.Message;
            StatusText = $"{item.Title}: {result.Message}";
            return;
        }

        await LoadAsync(ct).ConfigureAwait(true);
        StatusText = $"{item.Title}: {result.Message}";
        Reverted?.Invoke(this, EventArgs.Empty);
    }
}
