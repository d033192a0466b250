using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Tweaks;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Diagnostics;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.Tweaks;
using JaldeZo.Ui.ViewModels;
using JaldeZo.Services.Optimizer.Tweaks;

namespace JaldeZo.Ui.Optimize;

/// <summary>ViewModel of the Optimize tab: the real-state tweak list.</summary>
public sealed class OptimizeViewModel : ViewModelBase, ITabViewModel
{
    private readonly ITweakCatalog _catalog;
    private readonly ITweakEngine _engine;
    private readonly TweakBatchRunner _runner;
    private readonly ITweakValueReader _reader;
    private readonly IUserDialogs _dialogs;
    private readonly Ui.Licensing.IProGate _pro;

    private RiskFilterOption _selectedRiskFilter;
    private bool _bulkSelecting;
    private string? _proProfileTag;

    /// <summary>How many blocked PRO tweaks the notice names before summarising the rest.</summary>
    private const int NoticeListLimit = 5;

    /// <summary>How many tweak states are read at the same time.</summary>
    private const int DetectConcurrency = 4;

    /// <param name="logger">Session logger (IAppLogger).</param>
    /// <param name="ui">Optional dispatcher; defaults to the WPF one.</param>
    public OptimizeViewModel(ITweakCatalog catalog, ITweakEngine engine, TweakBatchRunner runner, ITweakValueReader reader, AppliedTweaksViewModel applied, IUserDialogs dialogs, Ui.Licensing.IProGate pro, IAppLogger logger, IUiDispatcher? ui = null)
        : base(logger, ui)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        Applied = applied ?? throw new ArgumentNullException(nameof(applied));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _pro = pro ?? throw new ArgumentNullException(nameof(pro));

        RiskFilterOptions =
        [
            new RiskFilterOption("Todos los riesgos", null),
            new RiskFilterOption(OptimizeText.RiskLabel(TweakRisk.Safe), TweakRisk.Safe),
            new RiskFilterOption(OptimizeText.RiskLabel(TweakRisk.AdvancedWithRollback), TweakRisk.AdvancedWithRollback),
            new RiskFilterOption(OptimizeText.RiskLabel(TweakRisk.Expert), TweakRisk.Expert),
        ];
        _selectedRiskFilter = RiskFilterOptions[0];

        StatusText = "Pulsa Cargar para leer el estado real de los ajustes. Nada se aplica solo.";
        LoadCommand = CreateGuardedCommand(ct => RunExclusiveAsync(LoadAsync, "No se pudo cargar la lista de ajustes:", ct));
        CancelCommand = new RelayCommand(CancelCurrent);
        InitializeSelection();
        InitializeProAccess();

        Applied.Reverted += OnAppliedReverted;
    }

    /// <summary>The inner panel that lists and reverts applied tweaks (shown on this tab).</summary>
    public AppliedTweaksViewModel Applied { get; }

    /// <summary>Loads (or reloads) the tweak list and reads the real state of each tweak.</summary>
    public IAsyncRelayCommand LoadCommand { get; }

    /// <summary>Cancels whatever is running.</summary>
    public IRelayCommand CancelCommand { get; }

    /// <summary>Every row built from the catalog, in catalog order.</summary>
    public IReadOnlyList<TweakRowViewModel> AllRows => _allRows;

    /// <summary>Every row as one explicit list entry, group injected before its rows.</summary>
    public IReadOnlyList<object> ListEntries
    {
        get => _listEntries;
        private set => SetProperty(ref _listEntries, value);
    }

    /// <summary>Visible rows grouped by category, in category order.</summary>
    public ObservableCollection<TweakGroupViewModel> Groups { get; } = new();

    /// <summary>Risk filter options for the ComboBox.</summary>
    public IReadOnlyList<RiskFilterOption> RiskFilterOptions { get; }

    /// <summary>Search text: matches title, description and search aliases, ignoring accents and case. Empty shows every tweak.</summary>
    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value ?? string.Empty)) RebuildGroups(); }
    }

    /// <summary>Currently selected risk filter. Null risk means every tweak.</summary>
    public RiskFilterOption SelectedRiskFilter
    {
        get => _selectedRiskFilter;
        set { if (SetProperty(ref _selectedRiskFilter, value ?? RiskFilterOptions[0])) RebuildGroups(); }
    }

    /// <summary>
    /// Called when the tab is selected: activates the applied-tweaks panel and, on the
    /// first entry, loads the list and reads the real state of each tweak.
    /// </summary>
    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        Task appliedTask = Applied.ActivateAsync(cancellationToken);
        // The list loads only while nothing has been loaded yet. Later activations refresh just
        // the applied-tweaks panel, and the two run in parallel.
        Task listTask = _allRows.Count == 0 ? LoadCommand.ExecuteAsync(null) : Task.CompletedTask;
        await Task.WhenAll(listTask, appliedTask).ConfigureAwait(true);
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        StatusText = "Leyendo el estado real de los ajustes...";

        // Each reload builds new rows. The old rows keep their PropertyChanged subscription to
        // this view model.
        var rows = _catalog.All.Select(CreateRow).ToList();

        // The list is immediately usable with every row Loading; rows refresh as reads finish.
        await DispatchToUiAsync(() =>
        {
            // The list is swapped and grouped on the UI thread before any read starts, so each
            // ApplyDetected lands on a row that is already bound.
            _allRows = rows;
            OnPropertyChanged(nameof(AllRows));
            RebuildGroups();
            OnSelectionChanged();
        }, ct).ConfigureAwait(true);

        try
        {
            await DetectRowsAsync(rows, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // This runs without the token because ct is already cancelled; passing it would cancel
            // the dispatch and leave rows stuck in Loading. The exception is rethrown after so
            // RunExclusiveAsync still sees the cancellation.
            await DispatchToUiAsync(() => MarkPendingUnavailable(rows, "carga cancelada")).ConfigureAwait(true);
            throw;
        }

        int active = rows.Count(r => r.State == TweakRowState.Active);
        StatusText = $"{rows.Count} ajustes leídos: {active} ya activos.";
    }

    private TweakRowViewModel CreateRow(TweakDefinition definition)
    {
        var row = new TweakRowViewModel(definition);
        row.RefreshProLock(_pro.IsPro);
        row.PropertyChanged += OnRowPropertyChanged;
        return row;
    }

    private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only checkbox changes matter here. Other row properties change during detection and PRO
        // lock refreshes and must not clear the profile tag.
        if (e.PropertyName != nameof(TweakRowViewModel.IsSelected)) return;

        // A manually (un)checked row no longer matches a chosen complete profile;
        // bulk selection sets _bulkSelecting and is handled once at its end instead.
        if (!_bulkSelecting) ClearProProfileTag();
        OnSelectionChanged();
    }

    /// <summary>
    /// Reads the real state of every row behind a bounded semaphore (<see cref="DetectConcurrency"/>).
    /// Each row shows Loading, then its own state, or Unavailable when its read fails or is
    /// cancelled. Per-row failures are captured inside the read tasks: awaiting the whole
    /// batch rethrows the first failure and would abort the half-done load.
    /// </summary>
    private async Task DetectRowsAsync(IReadOnlyList<TweakRowViewModel> rows, CancellationToken ct)
    {
        using var gate = new SemaphoreSlim(DetectConcurrency);
        // Up to DetectConcurrency reads hold the gate at once; the rest wait. Cancellation can end
        // a wait before a slot is taken, and then no Release runs for it.
        await Task.WhenAll(rows.Select(row => Task.Run(async () =>
        {
            // WaitAsync sits outside the try so that a cancelled wait never reaches the finally. A
            // Release without a taken slot would let one more read run than the limit allows.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // DetectSafelyAsync turns every non-cancellation failure into an Unavailable
                // result. Only cancellation can end the whole WhenAll early.
                TweakStateResult result = await DetectSafelyAsync(row.Definition, ct).ConfigureAwait(false);
                await DispatchToUiAsync(() => row.ApplyDetected(result), ct).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }, ct))).ConfigureAwait(false);
    }

    private async Task<TweakStateResult> DetectSafelyAsync(TweakDefinition definition, CancellationToken ct)
    {
        try
        {
            return await _engine.DetectAsync(definition, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn($"No se pudo leer el estado del ajuste {definition.Id}", ex);
            return new TweakStateResult(TweakState.Unavailable, ex.Message);
        }
    }

    private static void MarkPendingUnavailable(IEnumerable<TweakRowViewModel> rows, string reason)
    {
        foreach (var row in rows.Where(r => r.State == TweakRowState.Loading))
        {
            row.MarkUnavailable(reason);
        }
    }

    private void RebuildGroups()
    {
        // The search text and the haystack go through the same Normalize, so accents and case
        // match on both sides. Empty or all-space text gives zero terms, and then every row
        // matches.
        string[] terms = OptimizeText.Normalize(_searchText).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        TweakRisk? risk = _selectedRiskFilter.Risk;

        var visible = _allRows
            .Where(r => (risk is null || r.Risk == risk) && Matches(r.Definition, terms))
            .ToList();

        // Groups are rebuilt from scratch. A category missing from CategoryOrder never shows, even
        // when its rows match.
        Groups.Clear();
        foreach (TweakCategory category in OptimizeText.CategoryOrder)
        {
            // Within a category, rows sort by risk order first, then by title in the current
            // culture ignoring case.
            var rows = visible.Where(r => r.Definition.Category == category)
                .OrderBy(r => r.Risk)
                .ThenBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            if (rows.Count > 0) Groups.Add(new TweakGroupViewModel(category, rows));
        }

        // The virtualized list consumes these as separate rows, one per entry: each group
        // header comes right before its rows. Empty groups are never added.
        var entries = new List<object>(visible.Count + Groups.Count);
        foreach (TweakGroupViewModel group in Groups)
        {
            entries.Add(group);
            entries.AddRange(group.Rows);
        }

        ListEntries = entries;
    }

    private static bool Matches(TweakDefinition def, string[] terms)
    {
        if (terms.Length == 0) return true;

        string hay = OptimizeText.Normalize(def.Title + " " + def.Description + " " + string.Join(' ', def.SearchTerms));
        // Every term must appear somewhere in the haystack, as a substring and in any order. For
        // example, "modo juego" matches a title "Juego: modo rápido".
        return terms.All(hay.Contains);
    }

    private void OnAppliedReverted(object? sender, EventArgs e)
    {
        // A revert changed the real state of some rows: re-detect the list in the background.
        _ = RefreshStatesAsync(_allRows, CancellationToken.None);
    }

    private async Task RefreshStatesAsync(IReadOnlyList<TweakRowViewModel> rows, CancellationToken ct)
    {
        // Bookkeeping refresh, kept outside the exclusive guard so a follow-up user action
        // is not rejected as busy. A refresh cancelled mid-way is harmless.
        try
        {
            await DetectRowsAsync(rows, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Refresh cancelled mid-way; leaves the affected rows as they were.
        }
    }

    // =================== PRO ACCESS GATING ===================

    /// <summary>Applies only the free tweaks of the selection; the PRO ones are unchecked, never hidden.</summary>
    public IAsyncRelayCommand ApplyFreeOnlyCommand { get; private set; } = null!;
    /// <summary>Opens the activation window so the user can unlock the selected PRO tweaks.</summary>
    public IAsyncRelayCommand ActivateProCommand { get; private set; } = null!;

    /// <summary>Whether PRO is unlocked. Drives the PRO cell and the notice banner.</summary>
    public bool IsPro => _pro.IsPro;

    /// <summary>The checked rows PRO blocks (free users only; none while PRO is unlocked):
    /// every checked row under a PRO profile, otherwise the PRO tweaks among them.</summary>
    private IReadOnlyList<TweakRowViewModel> ProBlockedRows
    {
        get
        {
            // With PRO unlocked nothing is blocked, whatever the profile tag says.
            if (_pro.IsPro) return Array.Empty<TweakRowViewModel>();

            IReadOnlyList<TweakRowViewModel> selected = SelectedRows;
            // Under a PRO profile the whole selection counts as blocked, free tweaks included,
            // because the profile is treated as a single choice.
            if (_proProfileTag != null) return selected;

            return selected.Where(r => r.RequiresPro).ToList();
        }
    }

    /// <summary>Whether the notice banner is shown: free users with PRO tweaks checked.</summary>
    public bool HasProNotice => ProBlockedRows.Count > 0;

    /// <summary>What applying right now would do with the free part of a mixed selection (none under a PRO profile).</summary>
    public int FreeOnlyCount => _proProfileTag != null ? 0 : SelectedRows.Count(r => !r.RequiresPro);

    /// <summary>Whether the banner's free-only action is available.</summary>
    public bool CanApplyFreeOnly => HasProNotice && FreeOnlyCount > 0 && !IsExecuting;

    /// <summary>Banner button text; the count is what really decides what gets applied.</summary>
    public string FreeOnlyButtonText => $"Aplicar solo los gratuitos ({FreeOnlyCount})";

    /// <summary>Banner text naming the blocked PRO tweaks and what is allowed.</summary>
    public string ProNoticeText => HasProNotice ? BuildNotice() : string.Empty;

    private string ProBlockedReason
        => _proProfileTag == null
            ? "Entre lo marcado hay ajustes PRO: aplica solo los gratuitos o activa PRO."
            : "El perfil «" + _proProfileTag + "» es PRO: activa PRO para aplicarlo.";

    private string BuildNotice()
    {
        if (_proProfileTag != null)
        {
            return "El perfil «" + _proProfileTag + "» es PRO: puedes verlo y marcarlo, pero aplicarlo requiere PRO. También puedes desmarcarlo y elegir ajustes sueltos gratuitos. No se ha aplicado nada.";
        }

        var blocked = ProBlockedRows;
        string named = string.Join(", ", blocked.Take(NoticeListLimit).Select(r => r.Title));
        string rest = blocked.Count > NoticeListLimit ? $" y {blocked.Count - NoticeListLimit} más" : string.Empty;
        string which = blocked.Count == 1 ? "1 ajuste es PRO" : $"{blocked.Count} ajustes son PRO";
        return $"{which}: {named}{rest}. No se ha aplicado nada. Puedes aplicar solo los gratuitos o activar PRO.";
    }

    private void InitializeProAccess()
    {
        ApplyFreeOnlyCommand = CreateGuardedCommand(
            ct => RunExclusiveAsync(ApplyFreeOnlyAsync, "No se pudieron aplicar los ajustes gratuitos:", ct));
        ActivateProCommand = CreateGuardedCommand(ActivateProAsync);
        _pro.Changed += OnProChanged;
    }

    private async Task ApplyFreeOnlyAsync(CancellationToken ct)
    {
        // Chosen path: keep the FREE tweaks, uncheck the PRO ones. The batch proceeds normally.
        foreach (TweakRowViewModel row in ProBlockedRows) row.IsSelected = false;
        ClearProProfileTag();
        // ApplyAsync runs inside the same exclusive guard as this method, and it checks
        // HasProNotice again; that check now passes because the blocked rows are unchecked.
        await ApplyAsync(ct).ConfigureAwait(true);
    }

    private async Task ActivateProAsync(CancellationToken ct)
    {
        bool ok = await _pro.RequestActivationAsync(ct).ConfigureAwait(true);
        StatusText = ok
            ? "PRO activado: ya puedes aplicar todos los ajustes marcados."
            : "No se activó PRO. Lo PRO sigue sin aplicarse; ver y deshacer siguen libres.";
        // This is called by hand as well as by the Changed event, so the rows and the banner
        // update even if the gate does not raise Changed after an activation.
        OnProChanged(this, EventArgs.Empty);
    }

    private void OnProChanged(object? sender, EventArgs e)
    {
        // The PRO engine may fire off the UI thread, so hop onto it.
        DispatchToUi(() =>
        {
            foreach (TweakRowViewModel row in _allRows) row.RefreshProLock(_pro.IsPro);
            NotifyProAccess();
        });
    }

    private void NotifyProAccess()
    {
        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(HasProNotice));
        OnPropertyChanged(nameof(ProNoticeText));
        OnPropertyChanged(nameof(FreeOnlyCount));
        OnPropertyChanged(nameof(CanApplyFreeOnly));
        OnPropertyChanged(nameof(FreeOnlyButtonText));
        NotifyApplyGate();
    }

    private void SetProProfileTag(string? name)
    {
        _proProfileTag = name;
        NotifyProAccess();
    }

    private void ClearProProfileTag()
    {
        // This notifies only when there was a tag, which avoids a burst of property changes on
        // every manual click.
        if (_proProfileTag != null) SetProProfileTag(null);
    }

    // =================== BATCH APPLY ===================

    private List<TweakRowViewModel> _allRows = new();
    private IReadOnlyList<object> _listEntries = Array.Empty<object>();
    private string _searchText = string.Empty;

    /// <summary>Confirmation state for risky/irreversible tweaks (set by the view).</summary>
    private bool _confirmationUnderstood;
    private string _confirmationWord = string.Empty;
    private bool _confirmationIrreversible;

    /// <summary>Selects every tweak that is not already active.</summary>
    public IRelayCommand SelectAllCommand { get; private set; } = null!;
    /// <summary>Selects only safe, not-yet-applied tweaks.</summary>
    public IRelayCommand SelectRecommendedCommand { get; private set; } = null!;
    /// <summary>Clears the selection.</summary>
    public IRelayCommand ClearSelectionCommand { get; private set; } = null!;

    /// <summary>Previews the selected tweaks (current value → new value). Changes nothing.</summary>
    public IAsyncRelayCommand PreviewCommand { get; private set; } = null!;
    /// <summary>Applies the selected tweaks (previous restore point + per-tweak results).</summary>
    public IAsyncRelayCommand ApplyCommand { get; private set; } = null!;

    /// <summary>Predefined profiles for quick selection.</summary>
    public IReadOnlyList<TweakProfile> Profiles => TweakProfiles.All;
    /// <summary>Selects the tweaks of a predefined profile.</summary>
    public IRelayCommand<TweakProfile> SelectProfileCommand { get; private set; } = null!;

    /// <summary>Preview of what the selected tweaks will do. Populated by <see cref="BuildPreviewAsync"/>.</summary>
    public ObservableCollection<TweakPreviewItem> PreviewItems { get; } = new();

    /// <summary>Per-tweak results after an apply: ✅ Applied · 🔵 Already active · 🟡 Not applicable · ❌ Failed.</summary>
    public ObservableCollection<TweakResultItem> Results { get; } = new();

    /// <summary>Tweaks selected for the current batch.</summary>
    public IReadOnlyList<TweakRowViewModel> SelectedRows => _allRows.Where(r => r.IsSelected).ToList();
    /// <summary>Number of tweaks selected for the current batch.</summary>
    public int SelectedCount => _allRows.Count(r => r.IsSelected);
    /// <summary>Summary of the impact of the current selection.</summary>
    public TweakBatchSummary Summary => TweakBatchSummary.From(SelectedRows.Select(r => r.Definition));
    /// <summary>User-readable summary of the impact of the current selection.</summary>
    public string SummaryText => Summary.Text;

    /// <summary>Whether at least one selected tweak is risky or irreversible (shows the confirmation inputs).</summary>
    public bool ConfirmationRequired => GatedRows(SelectedRows).Any();

    /// <summary>Whether a selected tweak is flagged irreversible (drives the stronger copy).</summary>
    public bool IrreversibleSelected => SelectedRows.Any(r => r.Definition.IsIrreversible);

    /// <summary>The confirmation steps still missing for the current selection (empty = nothing missing).</summary>
    public IReadOnlyList<RiskConfirmationStep> MissingConfirmationSteps
    {
        get => _missingSteps;
        private set { if (SetProperty(ref _missingSteps, value)) NotifyApplyGate(); }
    }
    private IReadOnlyList<RiskConfirmationStep> _missingSteps = Array.Empty<RiskConfirmationStep>();

    /// <summary>Progress 0–100 of the current apply (0 when idle, 100 when done).</summary>
    public double ProgressValue { get => _progressValue; private set => SetProperty(ref _progressValue, value); }
    private double _progressValue;
    /// <summary>User-facing text of the current apply step.</summary>
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }
    private string _progressText = string.Empty;

    /// <summary>User confirmed they understand the risk.</summary>
    public bool ConfirmationUnderstood
    {
        get => _confirmationUnderstood;
        set { if (SetProperty(ref _confirmationUnderstood, value)) RefreshMissingSteps(); }
    }

    /// <summary>Word the user typed to confirm (must be ENTIENDO).</summary>
    public string ConfirmationWord
    {
        get => _confirmationWord;
        set { if (SetProperty(ref _confirmationWord, value ?? string.Empty)) RefreshMissingSteps(); }
    }

    /// <summary>User knows the change cannot be undone.</summary>
    public bool ConfirmationIrreversible
    {
        get => _confirmationIrreversible;
        set { if (SetProperty(ref _confirmationIrreversible, value)) RefreshMissingSteps(); }
    }

    private void InitializeApply()
    {
        ApplyCommand = CreateGuardedCommand(
            ct => RunExclusiveAsync(ApplyAsync, "No se pudieron aplicar los ajustes:", ct));
        PropertyChanged += OnSelfPropertyChangedForGate;
    }

    private void OnSelectionChangedForApply()
    {
        OnPropertyChanged(nameof(ConfirmationRequired));
        OnPropertyChanged(nameof(IrreversibleSelected));
        NotifyProAccess();
        RefreshMissingSteps();
    }

    private static IEnumerable<TweakRowViewModel> GatedRows(IEnumerable<TweakRowViewModel> rows)
        => rows.Where(r => r.IsRisky || r.Definition.IsIrreversible);

    private IReadOnlyList<RiskConfirmationStep> ComputeMissingSteps(IEnumerable<TweakRowViewModel> selected)
    {
        // One input snapshot is evaluated against each gated row. The missing steps are the union
        // over all of them, so an irreversible row adds its own step on top of what a risky row
        // needs.
        var input = new RiskConfirmationInput(_confirmationUnderstood, _confirmationWord, _confirmationIrreversible);
        // Union across the risky AND irreversible model, then dedupe & sort for stable copy.
        return GatedRows(selected)
            .SelectMany(r => RiskConfirmationPolicy.Evaluate(r.Risk, r.Definition.IsIrreversible, input).MissingSteps)
            .Distinct()
            .OrderBy(s => s)
            .ToList();
    }

    private void RefreshMissingSteps()
    {
        // The steps are recomputed from the live selection and the three confirmation inputs; any
        // of them changing calls this.
        MissingConfirmationSteps = ComputeMissingSteps(SelectedRows);
    }

    private void ResetConfirmation()
    {
        ConfirmationUnderstood = false;
        ConfirmationWord = string.Empty;
        ConfirmationIrreversible = false;
    }

    private async Task ApplyAsync(CancellationToken ct)
    {
        // The selection is snapshotted here, so checks changed while the batch runs do not change
        // what is applied or reported.
        List<TweakRowViewModel> selected = _allRows.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText = "Marca al menos un ajuste para aplicar.";
            return;
        }

        // The PRO check comes before the confirmation check, so a blocked selection never asks for
        // the typed word.
        if (HasProNotice)
        {
            // A free user with PRO tweaks checked: refuse to apply, leaving the checks untouched to adjust.
            StatusText = "No se aplicó nada: " + ProBlockedReason;
            return;
        }

        // The steps are recomputed rather than read from the cached property, because they must be
        // current at the moment of applying.
        IReadOnlyList<RiskConfirmationStep> missing = ComputeMissingSteps(selected);
        MissingConfirmationSteps = missing;
        if (missing.Count > 0)
        {
            StatusText = MissingStepsMessage(missing);
            return;
        }

        // Without a risky tweak the typed confirmation does not apply, so a plain dialog asks once.
        if (!selected.Any(r => r.IsRisky) && !_dialogs.Confirm("Aplicar ajustes", BuildConfirmationMessage(selected)))
        {
            StatusText = "Aplicación cancelada. No se cambió nada.";
            return;
        }

        await RunBatchAsync(selected, ct).ConfigureAwait(true);
    }

    /// <summary>Human-readable list of the steps still missing (no ids; Spanish only).</summary>
    private static string MissingStepsMessage(IReadOnlyList<RiskConfirmationStep> missing)
    {
        var parts = new List<string>();
        if (missing.Contains(RiskConfirmationStep.AcknowledgeUnderstood)) parts.Add("marca la casilla «Entiendo el riesgo»");
        if (missing.Contains(RiskConfirmationStep.TypeRequiredWord)) parts.Add("escribe ENTIENDO");
        if (missing.Contains(RiskConfirmationStep.AcknowledgeIrreversible)) parts.Add("marca «Sé que esto no se puede deshacer»");
        return "No se aplicó nada. Para continuar: " + string.Join(", ", parts) + ".";
    }

    private static string BuildConfirmationMessage(IReadOnlyList<TweakRowViewModel> selected)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("Vas a aplicar: ").Append(TweakBatchSummary.From(selected.Select(r => r.Definition)).Text).Append('.');

        // Risk is the user-visible safety truth: detail just the risky ones, reusing Core copy.
        foreach (TweakRowViewModel r in selected.Where(r => r.Risk == TweakRisk.AdvancedWithRollback))
        {
            string whatCanBreak = string.IsNullOrWhiteSpace(r.Definition.WhatCanBreak) ? "puede afectar según tu equipo." : r.Definition.WhatCanBreak;
            sb.AppendLine().Append("Precaución - ").Append(r.Title).Append(": ").Append(whatCanBreak);
        }

        sb.AppendLine().Append("Podrás deshacer cada ajuste desde Cambios aplicados.");
        return sb.ToString();
    }

    private async Task RunBatchAsync(List<TweakRowViewModel> selected, CancellationToken ct)
    {
        // Rows already active are reported without touching them, even when selected.
        var already = selected.Where(r => r.State == TweakRowState.Active).ToList();
        var toApply = selected.Except(already).ToList();

        await DispatchToUiAsync(() =>
        {
            Results.Clear();
            ProgressValue = 0;
            ProgressText = "Preparando...";
        }, ct).ConfigureAwait(true);

        StatusText = toApply.Any(r => r.IsRisky) ? "Creando el punto de restauración y aplicando los ajustes..." : "Aplicando los ajustes...";

        // Progress is reported inline; ReportProgress hops onto the UI thread itself.
        TweakBatchResult batch = toApply.Count == 0
            ? new TweakBatchResult(Array.Empty<TweakBatchItemResult>(), Cancelled: false, null)
            : await _runner.RunAsync(
                new System.Collections.Generic.List<TweakDefinition>(toApply.Select(r => r.Definition)),
                new InlineProgress(p => ReportProgress(p, toApply)),
                ct).ConfigureAwait(true);

        List<TweakResultItem> results = BuildResults(selected, already, batch);

        await DispatchToUiAsync(() =>
        {
            foreach (TweakResultItem r in results) Results.Add(r);
            // On cancellation the bar stays where the last progress report left it instead of
            // jumping to 100.
            ProgressValue = batch.Cancelled ? ProgressValue : 100;
            ProgressText = $"Procesados {results.Count} de {selected.Count}.";
            // Deselect what is now applied or already active; keep failures/not-applicable selected to retry or adjust.
            foreach (TweakRowViewModel row in selected)
            {
                // First always finds a match, because BuildResults makes exactly one item per
                // selected row.
                TweakResultKind kind = results.First(x => x.Id == row.Id).Kind;
                // Failed and NotApplicable rows stay checked so the user can retry or adjust them.
                if (kind is TweakResultKind.Applied or TweakResultKind.AlreadyActive) row.IsSelected = false;
            }
            // The confirmation is reset after every batch, so the next risky apply needs fresh
            // consent.
            ResetConfirmation();
        }).ConfigureAwait(true);

        StatusText = BuildStatus(results, batch);

        // New real states may have changed; re-read only the affected rows.
        await RefreshStatesAsync(selected, CancellationToken.None).ConfigureAwait(true);
        await Applied.RefreshAsync(CancellationToken.None).ConfigureAwait(true);
    }

    private void ReportProgress(TweakProgress p, IReadOnlyList<TweakRowViewModel> rows)
    {
        // This falls back to the raw id when the runner reports a tweak that is not in the batch.
        string title = rows.FirstOrDefault(r => r.Id == p.TweakId)?.Title ?? p.TweakId;
        DispatchToUi(() =>
        {
            // Math.Max avoids dividing by zero when Total is 0. For example, Index 3 of Total 4
            // gives 75.
            ProgressValue = p.Index * 100.0 / Math.Max(1, p.Total);
            ProgressText = $"Aplicando {p.Index} de {p.Total}: {title}";
        });
    }

    /// <summary>Orders results to match the selection and tags already-active rows as <see cref="TweakResultKind.AlreadyActive"/>.</summary>
    private static List<TweakResultItem> BuildResults(IReadOnlyList<TweakRowViewModel> selected, IReadOnlyList<TweakRowViewModel> already, TweakBatchResult batch)
    {
        // ToDictionary throws if the runner returns the same TweakId twice.
        var appliedById = batch.Items.ToDictionary(i => i.TweakId, i => i.Result);
        var byOrder = new List<TweakResultItem>();
        foreach (TweakRowViewModel row in selected)
        {
            if (already.Contains(row))
            {
                byOrder.Add(new TweakResultItem(row.Id, row.Title, TweakResultKind.AlreadyActive, "Ya estaba aplicado", "Ya estaba aplicado; no se tocó nada."));
                continue;
            }

            // A tweak the runner never reported, for example after a cancel, is shown as Failed
            // with "No se llegó a aplicar."
            byOrder.Add(ToResult(row, appliedById.TryGetValue(row.Id, out TweakApplyResult? r) ? r : TweakApplyResult.Failed("No se llegó a aplicar.")));
        }

        return byOrder;
    }

    private static TweakResultItem ToResult(TweakRowViewModel row, TweakApplyResult r)
    {
        return r.Outcome switch
        {
            TweakOutcome.Applied => new TweakResultItem(row.Id, row.Title, TweakResultKind.Applied, "Aplicado", r.Message),
            TweakOutcome.AppliedRequiresRestart => new TweakResultItem(row.Id, row.Title, TweakResultKind.Applied, "Aplicado (requiere reiniciar)", r.Message),
            TweakOutcome.NotApplicable => new TweakResultItem(row.Id, row.Title, TweakResultKind.NotApplicable, "No aplicable", r.Message),
            _ => new TweakResultItem(row.Id, row.Title, TweakResultKind.Failed, "Falló", r.Message),
        };
    }

    private static string BuildStatus(IReadOnlyList<TweakResultItem> results, TweakBatchResult batch)
    {
        int applied = Count(TweakResultKind.Applied);
        int already = Count(TweakResultKind.AlreadyActive);
        int notApplicable = Count(TweakResultKind.NotApplicable);
        int failed = Count(TweakResultKind.Failed);

        string counts = $"{applied} aplicados, {already} ya estaban, {notApplicable} no aplicables, {failed} falló/fallaron.";
        string lead = batch.Cancelled ? "Aplicación cancelada: " : "Listo: ";
        string restore = string.IsNullOrEmpty(batch.RestorePointMessage) ? string.Empty : " " + batch.RestorePointMessage;
        return lead + counts + restore;

        int Count(TweakResultKind k) => results.Count(r => r.Kind == k);
    }

    private sealed class InlineProgress : IProgress<TweakProgress>
    {
        private readonly Action<TweakProgress> _report;
        public InlineProgress(Action<TweakProgress> report) => _report = report;
        /// <summary>
        /// The callback runs on whatever thread the runner reports from, with no
        /// SynchronizationContext capture like Progress&lt;T&gt; would do. ReportProgress
        /// dispatches it to the UI thread itself.
        /// </summary>
        public void Report(TweakProgress value) => _report(value);
    }

    /// <summary>Whether an apply is allowed right now (not executing and the confirmation gate is complete).</summary>
    public bool CanApply => !IsExecuting && SelectedCount > 0 && !HasProNotice && MissingConfirmationSteps.Count == 0;

    /// <summary>Human-readable reason the apply button is disabled right now (empty when enabled).</summary>
    public string ApplyBlockedReason
    {
        get
        {
            if (IsExecuting) return "Hay una operación en curso. Espera a que termine.";
            if (SelectedCount == 0) return "Marca al menos un ajuste para poder aplicar.";
            if (HasProNotice) return ProBlockedReason;
            if (MissingConfirmationSteps.Count != 0) return "Para aplicar falta: " + DescribeMissing(MissingConfirmationSteps) + ".";
            return string.Empty;
        }
    }

    /// <summary>Short, comma-joined Spanish label of the missing confirmation steps.</summary>
    private static string DescribeMissing(IReadOnlyList<RiskConfirmationStep> missing)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (missing.Contains(RiskConfirmationStep.AcknowledgeUnderstood)) parts.Add("marcar «Entiendo el riesgo»");
        if (missing.Contains(RiskConfirmationStep.TypeRequiredWord)) parts.Add("escribir ENTIENDO");
        if (missing.Contains(RiskConfirmationStep.AcknowledgeIrreversible)) parts.Add("marcar «Sé que esto no se puede deshacer»");
        return string.Join(", ", parts);
    }

    private void NotifyApplyGate()
    {
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(ApplyBlockedReason));
    }

    private void OnSelfPropertyChangedForGate(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // IsExecuting is raised by the base class, so the gate has to listen for it to re-enable
        // the button after a run.
        if (e.PropertyName == nameof(ViewModelBase.IsExecuting)) NotifyApplyGate();
    }

    // =================== SELECTION & PROFILES ===================

    private void InitializeSelection()
    {
        SelectAllCommand = new RelayCommand(SelectAll);
        SelectRecommendedCommand = new RelayCommand(SelectRecommended);
        ClearSelectionCommand = new RelayCommand(ClearSelection);
        SelectProfileCommand = new RelayCommand<TweakProfile>(p =>
        {
            if (p is null) return;
            SelectIds(p.TweakIds);

            // A PRO profile is remembered as a whole-set choice: applying it is blocked while
            // PRO is locked. Individual checks and bulk buttons clear the tag as soon as the
            // selection stops matching the profile.
            SetProProfileTag(TweakAccessPolicy.GetProfileAccess(p) == TweakAccess.Pro ? p.Name : null);
        });

        PreviewCommand = CreateGuardedCommand(
            ct => RunExclusiveAsync(BuildPreviewAsync, "No se pudo preparar la vista previa:", ct));

        InitializeApply();
    }

    /// <summary>
    /// Guards against re-entrant selection notifications: a change raised while one is
    /// already being handled beyond the depth limit is dropped instead of recursing.
    /// </summary>
    private readonly ReentrancyGuard _selectionGuard = new(nameof(OptimizeViewModel) + "." + nameof(OnSelectionChanged), 8);

    private void OnSelectionChanged()
    {
        // Past the depth limit a nested change is dropped. Its counts are refreshed by the outer
        // call, which reads the current selection.
        if (!_selectionGuard.TryEnter(out ReentrancyGuard.Scope scope)) return;

        using (scope)
        {
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(SummaryText));
            OnSelectionChangedForApply();
        }
    }

    private void SelectAll() => SelectWhere(r => r.State != TweakRowState.Active);
    private void SelectRecommended() => SelectWhere(r => r.Risk == TweakRisk.Safe && r.State != TweakRowState.Active);

    private void SelectWhere(Func<TweakRowViewModel, bool> predicate)
    {
        // Bulk selection is one completed choice, not N manual edits: per-row changes are
        // suppressed (OnRowPropertyChanged) and the PRO profile tag is resolved once here.
        _bulkSelecting = true;
        try
        {
            foreach (TweakRowViewModel row in _allRows)
            {
                // SetSelectedByBulk sets every row, so rows the predicate rejects are unchecked.
                // The result is exactly the set the predicate picks, not an addition to the
                // current selection.
                row.SetSelectedByBulk(predicate(row));
            }
        }
        finally
        {
            _bulkSelecting = false;
        }

        // Any bulk change clears the tag. The profile command sets it again right after SelectIds,
        // so a profile choice survives this.
        ClearProProfileTag();
    }

    private void ClearSelection()
    {
        // Each row raises its own change and clears the profile tag through OnRowPropertyChanged.
        foreach (TweakRowViewModel row in _allRows) row.IsSelected = false;
    }

    /// <summary>Selects exactly the given tweaks that are not already active (used by profiles).</summary>
    public void SelectIds(IEnumerable<string> ids)
    {
        // Ids are matched ordinally and case-sensitively, and duplicate ids collapse. Ids missing
        // from the catalog are ignored.
        var wanted = new HashSet<string>(ids, StringComparer.Ordinal);
        SelectWhere(r => wanted.Contains(r.Id) && r.State != TweakRowState.Active);
    }

    /// <summary>
    /// Builds the preview for the current selection: for each tweak the current values it is
    /// about to change. Reads the current machine state, changes nothing.
    /// </summary>
    private async Task BuildPreviewAsync(CancellationToken ct)
    {
        List<TweakRowViewModel> selected = _allRows.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0)
        {
            // With an empty selection an earlier preview is cleared, so it cannot stand for the
            // current selection.
            await DispatchToUiAsync(PreviewItems.Clear, ct).ConfigureAwait(true);
            StatusText = "Marca al menos un ajuste para ver qué cambia.";
            return;
        }

        var items = new List<TweakPreviewItem>();
        foreach (TweakRowViewModel row in selected)
        {
            // Reads run one after another in selection order. A failed read gives a message line
            // for that row instead of aborting the preview.
            IReadOnlyList<string> currents = await ReadCurrentSafelyAsync(row.Definition, ct).ConfigureAwait(true);
            items.Add(new TweakPreviewItem(row, currents));
        }

        await DispatchToUiAsync(() =>
        {
            PreviewItems.Clear();
            foreach (TweakPreviewItem item in items) PreviewItems.Add(item);
        }, ct).ConfigureAwait(true);

        StatusText = "Vista previa lista: " + Summary.Text + ". Nada se ha cambiado todavía.";
    }

    /// <summary>Reads the current machine value of a tweak off the UI thread, reporting one readable line if it cannot.</summary>
    private async Task<IReadOnlyList<string>> ReadCurrentSafelyAsync(TweakDefinition tweak, CancellationToken ct)
    {
        try
        {
            // The provider may touch the registry or WMI; never block the UI thread.
            return await Task.Run(() => _reader.ReadCurrentAsync(tweak, ct), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn($"No se pudo leer el valor actual de {tweak.Id}", ex);
            return new[] { "No se pudo leer el valor actual." };
        }
    }
}
