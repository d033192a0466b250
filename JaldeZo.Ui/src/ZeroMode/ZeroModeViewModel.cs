/*
 * Presents a ZeroModeSession as a tab. It starts a review, confirms before closing, offers forcing
 * for programs that stay open, and then shows the report and the reopen list. The session owns the
 * stage and the program data; this view model reads them and rebuilds its row, survivor and reopen
 * lists after each step. NotifyStage raises the stage-derived change notifications. Most actions
 * check the current stage first and do nothing outside their own stage, and forcing and reopening
 * also pass through the Pro license gate.
 */
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// Pestaña del Modo Cierre Cero sobre <see cref="ZeroModeSession"/>: revisar lo abierto, cerrar con
/// amabilidad, decidir si forzar lo que insiste, ver el informe y reabrir lo que se quiera.
/// </summary>
public sealed class ZeroModeViewModel : ViewModelBase, ITabViewModel
{
    private readonly ZeroModeSession _session;
    private readonly IZeroModeSettingsStore _settings;
    private readonly IUserDialogs _dialogs;
    private readonly IProGate _pro;

    /// <summary>
    /// Each list starts empty and is always replaced as a whole, never edited in place, so each
    /// change raises one notification.
    /// </summary>
    private IReadOnlyList<ZeroModeRowViewModel> _rows = Array.Empty<ZeroModeRowViewModel>();
    private IReadOnlyList<ZeroModeSurvivorViewModel> _survivors = Array.Empty<ZeroModeSurvivorViewModel>();
    private IReadOnlyList<ZeroModeReopenViewModel> _reopen = Array.Empty<ZeroModeReopenViewModel>();
    /// <summary>
    /// Holds the cached review summary text. ToCloseText and KeepText read it, and RefreshSummary
    /// recomputes it from the session.
    /// </summary>
    private ZeroModeReviewSummary _summary = new(string.Empty, string.Empty);
    private string _progressText = string.Empty;

    public ZeroModeViewModel(ZeroModeSession session, IZeroModeSettingsStore settings, IUserDialogs dialogs, IProGate pro, IAppLogger logger, IUiDispatcher? ui = null)
        : base(logger, ui)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _pro = pro ?? throw new ArgumentNullException(nameof(pro));

        ReviewCommand = CreateGuardedCommand(ct => RunExclusiveAsync(ReviewAsync, "No se pudo revisar las apps abiertas:", ct));
        CloseCommand = CreateGuardedCommand(ct => RunExclusiveAsync(CloseAsync, "No se pudo cerrar las apps:", ct));
        ForceCommand = CreateGuardedCommand(ct => RunExclusiveAsync(ForceAsync, "No se pudo forzar el cierre:", ct));
        FinishWithoutForcingCommand = CreateGuardedCommand(FinishWithoutForcing);
        KeepVisibleCommand = CreateGuardedCommand(() => ChangeSelection(_session.KeepAllWithVisibleWindow));
        KeepEssentialsCommand = CreateGuardedCommand(() => ChangeSelection(_session.KeepOnlyEssentials));
        ForgetChoicesCommand = CreateGuardedCommand(ForgetChoices);
        ReopenCommand = CreateGuardedCommand(ct => RunExclusiveAsync(ReopenAsync, "No se pudo reabrir las apps:", ct));
        ResetCommand = CreateGuardedCommand(Reset);
        CancelCommand = new RelayCommand(CancelCurrent);
        StatusText = ZeroModeText.StageText(ZeroModeStage.Idle);
    }

    public IAsyncRelayCommand ReviewCommand { get; }
    public IAsyncRelayCommand CloseCommand { get; }
    public IAsyncRelayCommand ForceCommand { get; }
    public IRelayCommand FinishWithoutForcingCommand { get; }
    public IRelayCommand KeepVisibleCommand { get; }
    public IRelayCommand KeepEssentialsCommand { get; }
    public IRelayCommand ForgetChoicesCommand { get; }
    public IAsyncRelayCommand ReopenCommand { get; }
    public IRelayCommand ResetCommand { get; }
    public IRelayCommand CancelCommand { get; }

    public string SaveWorkWarning => ZeroModeText.SaveWorkWarning;
    public string WaitingForYouHint => ZeroModeText.WaitingForYouHint;

    /// <summary>
    /// Stage is read live from the session, so bindings only see changes when NotifyStage is called
    /// after a session step.
    /// </summary>
    public ZeroModeStage Stage => _session.Stage;
    public bool IsReview => Stage == ZeroModeStage.Review;
    public bool IsForceDecision => Stage == ZeroModeStage.ForceDecision;
    public bool IsReport => Stage == ZeroModeStage.Report;

    /// <summary>Programas de la revisión, con su casilla de mantener/cerrar.</summary>
    public IReadOnlyList<ZeroModeRowViewModel> Rows { get => _rows; private set => SetProperty(ref _rows, value); }

    public string ToCloseText => _summary.ToClose;
    public string KeepText => _summary.Keep;

    public IReadOnlyList<ZeroModeSurvivorViewModel> Survivors { get => _survivors; private set => SetProperty(ref _survivors, value); }

    public IReadOnlyList<ZeroModeReopenViewModel> ReopenItems { get => _reopen; private set => SetProperty(ref _reopen, value); }

    public string ReportSummary => _session.Report?.Summary ?? string.Empty;
    public IReadOnlyList<ZeroModeReportSection> ReportSections => _session.Report?.Sections ?? Array.Empty<ZeroModeReportSection>();

    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }

    /// <summary>Mostrar repuestos y componentes del sistema (se pueden cerrar bajo tu responsabilidad).</summary>
    public bool AdvancedMode
    {
        get => _session.AdvancedMode;
        set
        {
            // Unchanged values return early. A change rebuilds the review rows from the session's
            // programs, which RefreshReview only does during Review.
            if (value == _session.AdvancedMode) return;
            _session.AdvancedMode = value;
            OnPropertyChanged();
            RefreshReview();
        }
    }

    /// <summary>Recordar la próxima vez lo que eliges mantener abierto.</summary>
    public bool RememberChoices
    {
        get => _session.RememberChoices;
        set
        {
            if (value == _session.RememberChoices) return;
            _session.RememberChoices = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Al abrir la pestaña sin revisión en curso, lista lo abierto (no cierra nada).</summary>
    public Task ActivateAsync(CancellationToken cancellationToken) =>
        Stage == ZeroModeStage.Idle ? ReviewCommand.ExecuteAsync(null) : Task.CompletedTask;

    private async Task ReviewAsync(CancellationToken ct)
    {
        // Reset también descarta una decisión de forzar pendiente, sin construir un informe que se tiraría.
        if (Stage is ZeroModeStage.ForceDecision or ZeroModeStage.Report)
            _session.Reset();

        // ConfigureAwait(true) resumes on the UI context so the row rebuild and notifications run
        // there.
        await _session.ReviewAsync(ct).ConfigureAwait(true);
        RefreshReview();
        NotifyStage();
    }

    private async Task CloseAsync(CancellationToken ct)
    {
        if (Stage != ZeroModeStage.Review)
            return;

        // Every program not marked protected is closed. With an empty list the method only sets a
        // status and shows no dialog.
        List<ZeroModeProgram> closing = _session.Programs.Where(p => !p.IsProtected).ToList();
        if (closing.Count == 0)
        {
            StatusText = "No hay nada marcado para cerrar.";
            return;
        }

        if (!_dialogs.Confirm("Modo Cero", ZeroModeText.CloseConfirmation + "\n\n" + ZeroModeReviewSummary.ConfirmText(closing)))
            return;

        // The wait time is read from the saved settings on every run and combined with the default
        // poll interval.
        int waitSeconds = _settings.Load().WaitSeconds;
        var options = new ZeroModeCloseOptions(TimeSpan.FromSeconds(waitSeconds), ZeroModeCloseOptions.Default.Poll).Normalized();
        // Progress captures the current synchronization context, so reports come back on the UI
        // thread. With Done 3 and Total 7 the text ends in "(3/7)".
        var progress = new Progress<ZeroModeProgress>(p => ProgressText = $"{p.Message} ({p.Done}/{p.Total})");
        await _session.CloseGracefullyAsync(options, progress, ct).ConfigureAwait(true);
        // AfterRun reads the session's new stage and lists survivors only if the run stopped at
        // the force decision.
        AfterRun();
    }

    private async Task ForceAsync(CancellationToken ct)
    {
        // The stage is checked before the license gate, so the Pro prompt appears only when a
        // force decision is pending.
        if (Stage != ZeroModeStage.ForceDecision || !await _pro.EnsureProUnlockedAsync(LicenseOffer.ZeroModeForceFeature, ct).ConfigureAwait(true))
            return;

        // One survivor row can cover several processes of the same app, so all of its keys are
        // flattened into one list.
        List<string> keys = Survivors.Where(s => s.AllowForce).SelectMany(s => s.Keys).ToList();
        if (keys.Count == 0)
        {
            StatusText = "Marca las apps que quieres forzar, o termina sin forzar.";
            return;
        }

        if (!_dialogs.Confirm("Forzar cierre", ZeroModeText.ForceConfirmation))
            return;

        var progress = new Progress<ZeroModeProgress>(p => ProgressText = $"{p.Message} ({p.Done}/{p.Total})");
        await _session.ForceCloseAsync(keys, progress, ct).ConfigureAwait(true);
        AfterRun();
    }

    private void FinishWithoutForcing()
    {
        if (Stage != ZeroModeStage.ForceDecision)
            return;
        // Ends the run without forcing. AfterRun then rebuilds the lists and notifications for
        // whatever stage the session is now in.
        _session.FinishWithoutForcing();
        AfterRun();
    }

    private void ChangeSelection(Func<int> change)
    {
        if (Stage != ZeroModeStage.Review)
            return;
        // The change returns how many programs it altered. A count of 1 gives the singular
        // message, and any other count, including 0, gives the plural one.
        int changed = change();
        RefreshReview();
        StatusText = changed == 1 ? "Se cambió 1 app." : $"Se cambiaron {changed} apps.";
    }

    private void ForgetChoices() =>
        StatusText = _session.ForgetRememberedChoices()
            ? "Se olvidaron las apps que elegiste mantener abiertas."
            : "No se pudieron olvidar las elecciones guardadas.";

    private async Task ReopenAsync(CancellationToken ct)
    {
        if (!await _pro.EnsureProUnlockedAsync(LicenseOffer.ZeroModeReopenFeature, ct).ConfigureAwait(true))
            return;

        // The profile is saved from every reopen item, marked or not, before anything is launched.
        // So choices are remembered even when nothing is reopened or a launch fails.
        List<ReopenCandidate> current = ReopenItems.Select(r => r.Current).ToList();
        _session.SaveReopenProfile(current);
        // The status text treats an empty result list as nothing marked.
        IReadOnlyList<ReopenResult> results = _session.ReopenSelected(current.Where(c => c.IsMarked));
        StatusText = results.Count == 0
            ? "No hay apps marcadas para reabrir."
            : string.Join(" ", results.Select(r => $"{r.Candidate.DisplayName}: {r.Message}"));
    }

    private void Reset()
    {
        // Clears the session first, then every cached list, the summary and the progress text, so
        // nothing from the previous run stays on screen.
        _session.Reset();
        Rows = Array.Empty<ZeroModeRowViewModel>();
        Survivors = Array.Empty<ZeroModeSurvivorViewModel>();
        ReopenItems = Array.Empty<ZeroModeReopenViewModel>();
        _summary = new ZeroModeReviewSummary(string.Empty, string.Empty);
        ProgressText = string.Empty;
        NotifyStage();
    }

    private void RefreshReview()
    {
        // Rows are rebuilt only during Review; in other stages the current rows are left as they
        // are.
        if (Stage != ZeroModeStage.Review)
            return;
        IReadOnlyList<ZeroModeProgram> programs = _session.Programs;
        // Each row receives the session's SetProtected and RefreshSummary as callbacks.
        Rows = programs.Select(p => new ZeroModeRowViewModel(p, (key, keep) => _session.SetProtected(key, keep), RefreshSummary)).ToList();
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        _summary = ZeroModeReviewSummary.From(_session.Programs);
        OnPropertyChanged(nameof(ToCloseText));
        OnPropertyChanged(nameof(KeepText));
    }

    private void AfterRun()
    {
        // Un superviviente por app, con todos sus procesos.
        Survivors = Stage == ZeroModeStage.ForceDecision
            ? _session.Survivors.GroupBy(p => p.Label, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ZeroModeSurvivorViewModel(g.ToList(), () => { })).ToList()
            : Array.Empty<ZeroModeSurvivorViewModel>();
        // Reopen candidates are rebuilt after every run, whatever the resulting stage.
        ReopenItems = _session.ReopenCandidates.Select(c => new ZeroModeReopenViewModel(c, () => { })).ToList();
        OnPropertyChanged(nameof(ReportSummary));
        OnPropertyChanged(nameof(ReportSections));
        NotifyStage();
    }

    private void NotifyStage()
    {
        OnPropertyChanged(nameof(Stage));
        OnPropertyChanged(nameof(IsReview));
        OnPropertyChanged(nameof(IsForceDecision));
        OnPropertyChanged(nameof(IsReport));
        // This is called after every stage change. The status shows the report summary in Report
        // when a report exists, and the stage's standard text otherwise, including Report without
        // a report.
        StatusText = Stage == ZeroModeStage.Report && _session.Report is { } report
            ? report.Summary
            : ZeroModeText.StageText(Stage);
    }
}
