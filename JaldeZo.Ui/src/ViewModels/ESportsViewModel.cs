/*
 * Runs the eSports tab. It scans for supported games, turns each one into a card, then filters and
 * selects those cards. On the selected game it optimizes or restores the config and saves or
 * removes a GPU profile; it also runs the system-wide Super Boost and its revert. Every action
 * goes through RunExclusiveAsync with its own error prefix. The four per-game commands also depend
 * on SelectionAllowsActions, which is re-queried whenever Select or ApplyFilter changes the
 * selection or the empty banner. ActivateAsync first recovers a Super Boost left by an earlier
 * session, then loads GPU info once, then scans only while no cards exist. Confirmations and
 * per-setting choices come before any optimizing service call, and each step appends a timestamped
 * line to a bounded log that is republished as GameLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Collections;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Games;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;
using JaldeZo.Services.Optimizer;

namespace JaldeZo.Ui.ViewModels;

/// <summary>Sintonización de títulos eSports. Escanea, optimiza y revierte juegos sin tocar la GPU.</summary>
public sealed class ESportsViewModel : ViewModelBase, ITabViewModel, IDisposable
{
    /// <summary>
    /// Capacity passed to every CircularBuffer created here, both in the field initializer and when
    /// ClearLog replaces the buffer.
    /// </summary>
    private const int LogCapacity = 500;

    /// <summary>
    /// Required service for scanning, previewing, optimizing, restoring and querying each game's
    /// optimized state.
    /// </summary>
    private readonly IGameOptimizerService _games;
    /// <summary>
    /// Required service that detects the GPU and saves or removes the per-game GPU profile.
    /// </summary>
    private readonly IGpuProfileService _gpu;
    /// <summary>
    /// Receives the installed games' process names after each scan and before each Super Boost
    /// activation.
    /// </summary>
    private readonly IProcessLassoEngine _lasso;
    /// <summary>
    /// Pro gate: its Changed event is subscribed in the constructor and unsubscribed in Dispose,
    /// and paid actions await EnsureProUnlockedAsync first.
    /// </summary>
    private readonly IProGate _pro;
    private readonly IUserDialogs _dialogs;
    /// <summary>
    /// Optional; when null, Super Boost activation, revert and session recovery all return without
    /// doing anything.
    /// </summary>
    private readonly ISuperBoostGamerOrchestrator? _superBoost;
    /// <summary>
    /// Optional; when present, RestoreFilesAsync uses its per-file report so a partial restore can
    /// be shown; otherwise the plain restore call is used.
    /// </summary>
    private readonly IGameRestoreReporter? _restoreReporter;
    /// <summary>
    /// Optional; when null, any preview-based choice shows a warning and nothing is applied.
    /// </summary>
    private readonly IGameProfileChooser? _chooser;
    /// <summary>
    /// Source of the log timestamps; defaults to DateTime.Now when no clock is injected.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Guards both adding to _log and swapping it in ClearLog. AppendLog can run off the UI thread,
    /// for example after the ConfigureAwait(false) awaits in ScanAsync.
    /// </summary>
    private readonly object _logLock = new();
    /// <summary>
    /// Every command built by CreateSelectionCommand, so NotifySelectionCommands can re-query all
    /// their CanExecute states in one pass.
    /// </summary>
    private readonly List<IRelayCommand> _selectionCommands = new();

    /// <summary>
    /// The four badge defaults are the same texts that RevertSuperBoostAsync writes back after a
    /// successful revert.
    /// </summary>
    private string _timerStatusText = IdleTimerText;
    private string _pCoresStatusText = "Equilibrado";
    private string _networkStatusText = "Nagle Estándar";
    private string _standbyRamStatusText = "En Espera";
    /// <summary>
    /// Full scan result, replaced as a whole on the UI dispatch in ScanAsync; it stays empty until
    /// the first scan, and ActivateAsync scans while its count is zero.
    /// </summary>
    private IReadOnlyList<GameCardViewModel> _allCards = Array.Empty<GameCardViewModel>();
    /// <summary>
    /// Subset of _allCards chosen by ApplyFilter, either installed cards only or all of them.
    /// </summary>
    private IReadOnlyList<GameCardViewModel> _visibleCards = Array.Empty<GameCardViewModel>();
    /// <summary>
    /// Not readonly because ClearLog swaps in a new buffer instead of emptying this one.
    /// </summary>
    private CircularBuffer<string> _log = new(LogCapacity);
    /// <summary>
    /// Starts true, so the first filter shows only installed games.
    /// </summary>
    private bool _showDetectedOnly = true;
    /// <summary>
    /// Written only by Select, and a null value is never written, so once a card is chosen the
    /// selection is replaced but never cleared.
    /// </summary>
    private GameCardViewModel? _selected;
    /// <summary>
    /// True only when the detected-only filter leaves no cards; while true, SelectionAllowsActions
    /// is false for every selection command.
    /// </summary>
    private bool _showEmptyBanner;
    private string _gamesCountText = "0 Juegos Detectados";
    private string _gpuBadgeText = "GPU: Detectando controlador...";
    private string _gpuTuningDescription = "Guarda el perfil de la GPU detectada; no modifica la configuración de Windows ni del controlador.";
    private string _gameLog = string.Empty;
    /// <summary>
    /// Set before the detection await, so GPU detection runs at most once per instance, even when
    /// it fails.
    /// </summary>
    private bool _gpuInfoRequested;
    private bool _disposed;
    /// <summary>
    /// Set before the recovery await, so recovery is attempted at most once per instance, even when
    /// it throws.
    /// </summary>
    private bool _superBoostRecovered;

    private const string IdleTimerText = "15.6 ms (Estándar)";
    /// <summary>
    /// Shared by the scan command and the automatic scan in ActivateAsync, so both report failures
    /// the same way.
    /// </summary>
    private const string ScanErrorPrefix = "Error al escanear:";

    /// <summary>Texto que muestra la cabecera cuando el Super Boost quedó activo en una sesión anterior
    /// y se ha recuperado al activar la vista, para poder usar «Desactivar / Revertir Super Boost».</summary>
    public const string RestoredStatusText = "Super Boost activo (restaurado de una sesión anterior)";
    /// <summary>
    /// Used both as the dialog text shown on recovery and as SuperBoostNoticeText while the
    /// restored flag is set.
    /// </summary>
    private const string RestoredNotice =
        "Super Boost quedó activo en una sesión anterior de JaldeZo (plan de energía, registro o prioridades " +
        "modificados). No se ha revertido nada automáticamente: pulsa 'Desactivar / Revertir Super Boost' para restaurar tu configuración original.";

    /// <summary>
    /// A Pro change affects IsPro and the labels built with ProLabel.Format (OptimizeButtonText and
    /// ApplyGpuButtonText), so every selection text is re-raised as well. When
    /// ShouldDispatchOnCurrentThread returns true, the notifications are posted through
    /// DispatchToUi; otherwise they are raised inline.
    /// </summary>
    private void OnProChanged(object? sender, EventArgs e)
    {
        if (ShouldDispatchOnCurrentThread())
            DispatchToUi(() => { OnPropertyChanged(nameof(IsPro)); NotifySelectionTexts(); });
        else { OnPropertyChanged(nameof(IsPro)); NotifySelectionTexts(); }
    }

    /// <summary>
    /// The five leading services are required and throw ArgumentNullException when null; the rest
    /// are optional. The subscription to _pro.Changed lasts until Dispose. All commands are built
    /// here and exist for the instance's whole life.
    /// </summary>
    public ESportsViewModel(IGameOptimizerService games, IGpuProfileService gpu, IProcessLassoEngine lasso, IProGate pro, IUserDialogs dialogs, IAppLogger logger, ISuperBoostGamerOrchestrator? superBoost = null, IGameRestoreReporter? restoreReporter = null, Func<DateTime>? clock = null, IUiDispatcher? ui = null, IGameProfileChooser? chooser = null)
        : base(logger, ui)
    {
        _games = games ?? throw new ArgumentNullException(nameof(games));
        _gpu = gpu ?? throw new ArgumentNullException(nameof(gpu));
        _lasso = lasso ?? throw new ArgumentNullException(nameof(lasso));
        _pro = pro ?? throw new ArgumentNullException(nameof(pro));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _superBoost = superBoost;
        _restoreReporter = restoreReporter;
        _chooser = chooser;
        // The default clock reads local time, which is what the HH:mm:ss log stamps show.
        _clock = clock ?? (() => DateTime.Now);
        _pro.Changed += OnProChanged;

        StatusText = "Selecciona un juego para optimizarlo individualmente o pulsa 'Escanear Juegos'.";
        // The scan passes LogScanError as an extra failure handler, so scan errors also reach the
        // in-tab log.
        ScanGamesCommand = CreateGuardedCommand(ct => RunExclusiveAsync(c => ScanAsync(verbose: true, c), ScanErrorPrefix, ct, LogScanError));
        // The four per-game commands go through CreateSelectionCommand, so their CanExecute tracks
        // the selection and the empty banner.
        OptimizeGameCommand = CreateSelectionCommand(OptimizeAsync, "Error al optimizar:");
        RestoreGameCommand = CreateSelectionCommand(RestoreAsync, "Error al restaurar:");
        ApplyGpuProfileCommand = CreateSelectionCommand(ApplyGpuAsync, "Error al aplicar el perfil de GPU:");
        RestoreGpuProfileCommand = CreateSelectionCommand(RestoreGpuAsync, "Error al restaurar la GPU:");
        // The Super Boost commands are guarded but not tied to the selection, because they act on
        // the whole system rather than the selected card.
        SuperBoostCommand = CreateGuardedCommand(ct => RunExclusiveAsync(ActivateSuperBoostAsync, "Error en Super Boost:", ct));
        RevertSuperBoostCommand = CreateGuardedCommand(ct => RunExclusiveAsync(RevertSuperBoostAsync, "Error al revertir Super Boost:", ct));
        UnlockProCommand = CreateGuardedCommand(ct => _pro.RequestActivationAsync(ct));
        // A null parameter from the view is ignored, so this command never clears the selection.
        SelectCardCommand = new RelayCommand<GameCardViewModel?>(card => { if (card is not null) Select(card); });
        ClearLogCommand = CreateGuardedCommand(ClearLog);
    }

    /// <summary>
    /// There is no setter; ScanAsync replaces the field and raises this property's change itself.
    /// </summary>
    public IReadOnlyList<GameCardViewModel> AllCards => _allCards;
    /// <summary>
    /// Written only by ApplyFilter.
    /// </summary>
    public IReadOnlyList<GameCardViewModel> VisibleCards { get => _visibleCards; private set => SetProperty(ref _visibleCards, value); }

    public bool ShowDetectedOnly
    {
        get => _showDetectedOnly;
        set
        {
            // Runs only on a real change; it then raises the mirrored ShowFullCatalog and
            // reapplies the filter, which can change the banner and the selection.
            if (SetProperty(ref _showDetectedOnly, value))
            {
                OnPropertyChanged(nameof(ShowFullCatalog));
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// Inverse view for bindings; setting it goes through ShowDetectedOnly, so both properties
    /// notify from one place.
    /// </summary>
    public bool ShowFullCatalog { get => !_showDetectedOnly; set => ShowDetectedOnly = !value; }

    public GameCardViewModel? SelectedCard
    {
        get => _selected;
        // Ignores null and the instance already selected, so a binding that clears its selection
        // cannot clear _selected and re-picking a card does not refire Select.
        set { if (value is not null && !ReferenceEquals(value, _selected)) Select(value); }
    }

    /// <summary>
    /// ShowGameList is derived from the same field, so it is raised whenever the banner flag
    /// changes.
    /// </summary>
    public bool ShowEmptyBanner { get => _showEmptyBanner; private set { if (SetProperty(ref _showEmptyBanner, value)) OnPropertyChanged(nameof(ShowGameList)); } }
    public bool ShowGameList => !_showEmptyBanner;
    public string GamesCountText { get => _gamesCountText; private set => SetProperty(ref _gamesCountText, value); }

    public string SelectedGameIcon => _selected?.GameIcon ?? string.Empty;
    /// <summary>
    /// Example: an installed card named "X" gives "Juego Seleccionado: X (Instalado)".
    /// </summary>
    public string SelectedGameTitle => _selected is null
        ? "Juego Seleccionado: Ninguno (Selecciona un título en el menú o haz clic en su tarjeta)"
        : "Juego Seleccionado: " + _selected.DisplayName + " " + (_selected.IsInstalled ? "(Instalado)" : "(No instalado)");
    public string SelectedGameInstall => _selected?.InstallPathText ?? "Carpeta Instalación: -";
    /// <summary>
    /// Three cases: no selection, an installed card that shows its config path, and a card that is
    /// not installed.
    /// </summary>
    public string SelectedGameSub => _selected is null
        ? "Archivo Ajustado: -"
        : _selected.IsInstalled ? _selected.ConfigPathText : "Este juego no se encuentra instalado en las unidades de tu PC.";

    /// <summary>
    /// With nothing selected, the label depends on IsPro, which is why OnProChanged re-raises it.
    /// </summary>
    public string OptimizeButtonText => _selected is not null
        ? (_selected.IsInstalled ? "Optimizar " + _selected.DisplayName + " (eSports)" : _selected.DisplayName + " No Instalado")
        : ProLabel.Format("Aplicar optimización eSports", IsPro);

    public string RestoreButtonText => _selected is not null && _selected.IsInstalled
        ? "Restaurar Config de " + _selected.DisplayName
        : "Restaurar Config Original";

    /// <summary>
    /// Cases are tried in order: the installed pattern never matches null, null comes next, and the
    /// discard covers a selected card that is not installed.
    /// </summary>
    public string ApplyGpuButtonText => _selected switch
    {
        { IsInstalled: true } g => "Guardar perfil GPU de " + g.DisplayName,
        null => ProLabel.Format("Guardar perfil GPU", IsPro),
        _ => "Guardar perfil GPU (juego no instalado)"
    };

    public string RestoreGpuButtonText => _selected is not null && _selected.IsInstalled
        ? "Quitar perfil GPU de " + _selected.DisplayName
        : "Quitar perfil GPU";

    public string GpuBadgeText { get => _gpuBadgeText; private set => SetProperty(ref _gpuBadgeText, value); }
    public string GpuTuningDescription { get => _gpuTuningDescription; private set => SetProperty(ref _gpuTuningDescription, value); }
    /// <summary>
    /// Holds the whole log as one string, rebuilt from the buffer on every append or clear.
    /// </summary>
    public string GameLog { get => _gameLog; private set => SetProperty(ref _gameLog, value); }

    public IAsyncRelayCommand ScanGamesCommand { get; }
    public IAsyncRelayCommand OptimizeGameCommand { get; }
    public IAsyncRelayCommand RestoreGameCommand { get; }
    public IAsyncRelayCommand ApplyGpuProfileCommand { get; }
    public IAsyncRelayCommand RestoreGpuProfileCommand { get; }
    public IAsyncRelayCommand SuperBoostCommand { get; }
    public IAsyncRelayCommand RevertSuperBoostCommand { get; }
    public IAsyncRelayCommand UnlockProCommand { get; }
    public IRelayCommand<GameCardViewModel?> SelectCardCommand { get; }
    public IRelayCommand ClearLogCommand { get; }

    /// <summary>True while Super Boost is in force.</summary>
    public bool IsSuperBoostActive { get => _isSuperBoostActive; private set { if (SetProperty(ref _isSuperBoostActive, value)) OnPropertyChanged(nameof(SuperBoostStatusText)); } }

    /// <summary>True when <see cref="IsSuperBoostActive"/> was recovered from a previous session.</summary>
    public bool IsSuperBoostRestored
    {
        get => _isSuperBoostRestored;
        private set
        {
            // Both derived texts depend on this flag, so each change raises them together with the
            // flag itself.
            if (SetProperty(ref _isSuperBoostRestored, value))
            {
                OnPropertyChanged(nameof(SuperBoostStatusText));
                OnPropertyChanged(nameof(SuperBoostNoticeText));
            }
        }
    }

    /// <summary>Shown in the header when the Super Boost recovered state from a previous session; empty otherwise.</summary>
    public string SuperBoostNoticeText => _isSuperBoostRestored ? RestoredNotice : string.Empty;

    /// <summary>Header status headline. The restored case says so explicitly.</summary>
    public string SuperBoostStatusText => _isSuperBoostActive
        ? (_isSuperBoostRestored ? RestoredStatusText : "ACTIVO")
        : "INACTIVO";

    /// <summary>
    /// Active is set by a successful activation or recovery and cleared only by a successful
    /// revert; Restored is set only by recovery and cleared only by that same revert.
    /// </summary>
    private bool _isSuperBoostActive;
    private bool _isSuperBoostRestored;

    /// <summary>Status line for the "Temporizador" badge in the Super Boost panel.</summary>
    public string TimerStatusText { get => _timerStatusText; private set => SetProperty(ref _timerStatusText, value); }

    /// <summary>Status line for the "Núcleos P" badge in the Super Boost panel.</summary>
    public string PCoresStatusText { get => _pCoresStatusText; private set => SetProperty(ref _pCoresStatusText, value); }

    /// <summary>Status line for the "Red" badge in the Super Boost panel.</summary>
    public string NetworkStatusText { get => _networkStatusText; private set => SetProperty(ref _networkStatusText, value); }

    /// <summary>Status line for the "RAM (Standby)" badge in the Super Boost panel.</summary>
    public string StandbyRamStatusText { get => _standbyRamStatusText; private set => SetProperty(ref _standbyRamStatusText, value); }

    /// <summary>
    /// Read live from the gate on each get; nothing is cached here.
    /// </summary>
    public bool IsPro => _pro.IsPro;

    /// <summary>The gamer card the operation acts on. Returns false (after reporting) when nothing is selected.</summary>
    private bool TryGetSelection(string pickMessage, out GameCardViewModel card)
    {
        // On no selection it shows the action-specific message; the null! value only fills the out
        // parameter, and callers return as soon as the method gives false.
        if (SelectedCard is { } selected) { card = selected; return true; }
        _dialogs.Info("Selecciona un Juego", pickMessage);
        card = null!;
        return false;
    }

    /// <summary>
    /// The checks run in a fixed order: selection, installed state, Pro gate, then the preview or
    /// confirmation. The service is reached only when all of them pass.
    /// </summary>
    private async Task OptimizeAsync(CancellationToken ct)
    {
        if (!TryGetSelection("Por favor, selecciona un juego de la lista para aplicar la optimización eSports.", out var card)) return;
        // CanExecute already blocks an uninstalled selection, but this check also covers a direct
        // Execute call.
        if (!card.IsInstalled) { _dialogs.Warning("Juego no instalado", "'" + card.DisplayName + "' no se encuentra instalado en este equipo."); return; }
        if (!await _pro.EnsureProUnlockedAsync("Optimizador de Juegos eSports", ct)) return;

        try
        {
            // A null report means the user cancelled or chose nothing; the called method has
            // already told the user.
            var report = await RequestOptimizationAsync(card, ct);
            if (report is null) return; // Cancelado o sin nada marcado; ya se ha informado al usuario.
            var result = report.Result;
            LogFileReport(report);

            // On failure, the message goes to the log, the status line and an error dialog that
            // also lists the files that failed.
            if (result.Success) OnOptimized(card, report);
            else { AppendLog("Error: " + result.Message); StatusText = "Error al optimizar: " + result.Message; _dialogs.Error("Error de Optimización", result.Message + FailedFilesDetail(report)); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { ReportActionFailure("Excepción al optimizar", "Error crítico: ", ex); }
    }

    /// <summary>Shows the per-setting choice when the game offers a preview, asks for confirmation when it does not.</summary>
    private async Task<GameOptimizationReport?> RequestOptimizationAsync(GameCardViewModel card, CancellationToken ct)
    {
        // A null preview means the game offers no per-setting list, so after one confirmation the
        // whole profile is applied through the overload without a settings list.
        var preview = await _games.PreviewOptimizationAsync(card.GameId, ct);
        if (preview is null)
        {
            if (!_dialogs.Confirm("Confirmar optimización de " + card.DisplayName, "Este juego no permite elegir los ajustes uno a uno: el perfil modificará su archivo de configuración y guardará una copia del original para poder restaurarlo.\n\n¿Quieres continuar?"))
            {
                AppendLog("Optimización cancelada: no se cambió nada.");
                return null;
            }
            AppendLog("Aplicando perfil eSports para " + card.DisplayName + " (sin selección por ajuste)...");
            return await _games.OptimizeGameWithReportAsync(card.GameId, ct);
        }

        // Otherwise only the keys the user ticked are passed, through the overload that takes a
        // list.
        var chosen = ChooseSettings(preview);
        if (chosen is null) return null;
        AppendLog($"Aplicando {chosen.Count} ajuste(s) marcado(s) para {card.DisplayName}...");
        return await _games.OptimizeGameWithReportAsync(card.GameId, chosen, ct);
    }

    /// <summary>Asks the user which of the preview's settings to apply. Null when cancelled or nothing was chosen.</summary>
    private IReadOnlyList<string>? ChooseSettings(GameProfilePreview preview)
    {
        // Without a chooser, nothing is applied rather than falling back to the full profile.
        if (_chooser is null)
        {
            _dialogs.Warning("Vista previa no disponible", "No se pudo mostrar la lista de ajustes, así que no se aplicó nada.");
            return null;
        }
        var chosen = _chooser.Choose(preview);
        // A null result means the chooser was cancelled, which is only logged; an empty list also
        // sets the status line. Both return null so that nothing is applied.
        if (chosen is null) { AppendLog("Cancelado: no se cambió nada."); return null; }
        if (chosen.Count == 0) { StatusText = "No marcaste ningún ajuste: no se cambió nada."; AppendLog(StatusText); return null; }
        return chosen;
    }

    /// <summary>Works out exactly what changed on disk, good or bad. Only reports what really happened.</summary>
    private void LogFileReport(GameOptimizationReport report)
    {
        // With no file entries, not even the summary line is logged.
        if (report.Files.Count == 0) return;
        var failed = string.Join(", ", report.Files.Where(f => f.Status == GameFileOutcomeStatus.Failed).Select(f => f.FilePath));
        // Example: 3 applied with a.cfg and b.ini failing gives "Optimizado: 3 archivos; fallaron:
        // a.cfg, b.ini", followed by one line per file.
        AppendLog($"Optimizado: {report.AppliedFiles} archivos" + (failed.Length > 0 ? "; fallaron: " + failed : string.Empty));
        foreach (var file in report.Files)
        {
            // A reason is appended only when it is not blank.
            var why = string.IsNullOrWhiteSpace(file.Reason) ? string.Empty : " - " + file.Reason;
            AppendLog($"  • [{FileStatusText(file.Status)}] {file.FilePath}{why}");
        }
    }

    /// <summary>
    /// Any status other than Applied or Skipped, Failed included, is shown as "Falló".
    /// </summary>
    private static string FileStatusText(GameFileOutcomeStatus status) => status switch
    {
        GameFileOutcomeStatus.Applied => "Aplicado",
        GameFileOutcomeStatus.Skipped => "Omitido",
        _ => "Falló"
    };

    /// <summary>Explains, for the results dialog, the files that could NOT be modified. Empty when everything went through.</summary>
    private static string FailedFilesDetail(GameOptimizationReport report)
    {
        var failed = report.Files.Where(f => f.Status == GameFileOutcomeStatus.Failed).ToList();
        // Returns an empty string when nothing failed, so callers can always concatenate the
        // result into their dialog text.
        if (failed.Count == 0) return string.Empty;
        return "\n\nArchivos que NO se pudieron modificar:\n" + string.Join("\n", failed.Select(f => " - " + f.FilePath + ": " + f.Reason));
    }

    /// <summary>
    /// Marks the card optimized and refreshes its visuals first. The status line is first set to
    /// full success and then overwritten when the report has failures. The partial case shows a
    /// warning and returns, so only one dialog appears.
    /// </summary>
    private void OnOptimized(GameCardViewModel card, GameOptimizationReport report)
    {
        var result = report.Result;
        card.IsOptimized = true;
        card.UpdateVisuals();
        // A null message is still logged, as an empty timestamped line.
        AppendLog(result.Message ?? "");
        if (!string.IsNullOrEmpty(result.BackupPath)) AppendLog($"Respaldo SafetyNet creado en: {result.BackupPath}");
        StatusText = $"¡Optimización aplicada con éxito a {card.DisplayName} ({result.TweaksApplied} ajustes)!";

        if (report.HasFailures)
        {
            StatusText = $"Optimización parcial de {card.DisplayName}: {report.FailedFiles} archivo(s) fallaron.";
            _dialogs.Warning("Optimización parcial", result.Message + FailedFilesDetail(report) + "\n\nRespaldo de seguridad SafetyNet en:\n" + result.BackupPath);
            return;
        }
        _dialogs.Info("Optimización eSports Aplicada", result.Message + "\n\nRespaldo de seguridad SafetyNet creado en:\n" + result.BackupPath);
    }

    /// <summary>
    /// Unlike optimizing, restore has no installed check and no Pro gate; it only needs a selection
    /// and a confirmation.
    /// </summary>
    private async Task RestoreAsync(CancellationToken ct)
    {
        if (!TryGetSelection("Por favor, selecciona un juego de la lista para restaurar su configuración.", out var card)) return;
        if (!_dialogs.Confirm("Confirmar Reversión 1-Clic", "¿Deseas restaurar la configuración original previa de '" + card.DisplayName + "' desde el respaldo automático SafetyNet?")) return;
        try
        {
            AppendLog("Restaurando configuración original de " + card.DisplayName + "...");
            // The detail text is empty except after a partial restore.
            var (restored, detail) = await RestoreFilesAsync(card, ct);
            if (restored)
            {
                // The optimized flag is queried from the service instead of being set to false, so
                // a partial restore still shows the real state.
                card.IsOptimized = await _games.IsGameOptimizedAsync(card.GameId);
                card.UpdateVisuals();
                AppendLog($"Configuración original restaurada exitosamente para {card.DisplayName}.");
                StatusText = $"Configuración restaurada para {card.DisplayName}.";
                _dialogs.Info("Configuración Restaurada", $"La configuración original de '{card.DisplayName}' ha sido restaurada desde el respaldo SafetyNet." + detail);
            }
            else { AppendLog($"No se encontró ningún respaldo SafetyNet previo para {card.DisplayName}."); _dialogs.Warning("Sin Respaldo Previo", $"No se encontró ninguna copia de seguridad previa para '{card.DisplayName}'."); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { ReportActionFailure("Error al restaurar", "Error al restaurar: ", ex); }
    }

    /// <summary>Restores through the reporting ledger so a partial restore says so; falls back to the plain overload.</summary>
    private async Task<(bool restored, string detail)> RestoreFilesAsync(GameCardViewModel card, CancellationToken ct)
    {
        // With the reporter, a null report means not restored. Nothing restored, or everything
        // succeeded, gives (AnyRestored, empty). Otherwise the result is true plus a detail text;
        // for example, two results with one failure list only the failed path and its error.
        if (_restoreReporter is not null)
        {
            var report = await _restoreReporter.RestoreWithReportAsync(card.GameId, ct);
            if (report is null) return (false, string.Empty);
            if (!report.AnyRestored || report.AllSucceeded) return (report.AnyRestored, string.Empty);
            var failures = string.Join("\n", report.Results.Where(r => !r.Success).Select(r => " - " + r.FilePath + ": " + r.Error));
            var detail = "\n\nAlgunos archivos NO se pudieron restaurar:\n" + failures;
            // Newlines are flattened to spaces so the partial-restore detail stays on one log
            // line.
            AppendLog("Restauración parcial:" + detail.Replace("\n", " "));
            return (true, detail);
        }
        // Without the reporter, only a bool comes back, so there is never a detail text.
        return (await _games.RestoreOriginalConfigAsync(card.GameId), string.Empty);
    }

    /// <summary>
    /// There is no installed check here; an uninstalled selection is blocked only by CanExecute.
    /// The Pro gate runs after the selection check.
    /// </summary>
    private async Task ApplyGpuAsync(CancellationToken ct)
    {
        if (!TryGetSelection("Por favor, selecciona un juego de la lista para guardar su perfil de GPU.", out var card)) return;
        if (!await _pro.EnsureProUnlockedAsync("Perfil de GPU eSports", ct)) return;
        try
        {
            AppendLog("Guardando perfil de GPU para " + card.DisplayName + "...");
            var result = await _gpu.ApplyCompetitiveGpuProfileAsync(card.GameId, ct);
            if (result.Success) OnGpuApplied(card, result);
            else { AppendLog("Error al guardar el perfil de GPU: " + result.Message); _dialogs.Error("Error de GPU", result.Message); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { ReportActionFailure("Excepción al guardar el perfil de GPU", "Error crítico: ", ex); }
    }

    private void OnGpuApplied(GameCardViewModel card, GpuOptimizationResult result)
    {
        AppendLog(result.Message ?? "");
        if (!string.IsNullOrEmpty(result.BackupPath)) AppendLog("Perfil de GPU guardado en: " + result.BackupPath);
        // Logs each applied tweak on its own indented line.
        foreach (var t in result.TweaksApplied) AppendLog("  • " + t);
        StatusText = "Perfil de GPU guardado para " + card.DisplayName + ". No se modificó la configuración de Windows ni del controlador.";
        _dialogs.Info("Perfil de GPU guardado", result.Message + "\n\nPerfil guardado en:\n" + result.BackupPath + "\n\nPuedes quitarlo en cualquier momento pulsando 'Quitar perfil GPU'.");
    }

    /// <summary>
    /// Removing a GPU profile needs no Pro gate, only a selection and a confirmation.
    /// </summary>
    private async Task RestoreGpuAsync(CancellationToken ct)
    {
        if (!TryGetSelection("Por favor, selecciona un juego de la lista para quitar su perfil de GPU.", out var card)) return;
        if (!_dialogs.Confirm("Quitar perfil de GPU", "¿Deseas quitar el perfil de GPU guardado para '" + card.DisplayName + "'? No hay cambios de Windows ni del controlador que revertir.")) return;
        try
        {
            AppendLog("Quitando el perfil de GPU guardado para " + card.DisplayName + "...");
            var result = await _gpu.RestoreOriginalGpuProfileAsync(card.GameId, ct);
            // A failed removal is shown as a warning rather than an error, and its message is
            // logged either way.
            if (result.Success) { AppendLog(result.Message ?? ""); StatusText = "Perfil de GPU de " + card.DisplayName + " quitado."; _dialogs.Info("Perfil de GPU quitado", result.Message); }
            else { AppendLog(result.Message ?? ""); _dialogs.Warning("Perfil de GPU", result.Message); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { ReportActionFailure("Error al quitar el perfil de GPU", "Error: ", ex); }
    }

    /// <summary>Keeps the failure shapes consistent: detail to the log, localized summary to the status line and dialog.</summary>
    private void ReportActionFailure(string logPrefix, string dialogPrefix, Exception ex)
    {
        // The full exception goes to the app logger, while only its message goes to the tab log
        // and the dialog. dialogPrefix may be empty, as it is for Super Boost.
        Logger.Error(logPrefix, ex);
        AppendLog($"{logPrefix}: {ex.Message}");
        _dialogs.Error("Error", dialogPrefix + ex.Message);
    }

    private async Task ActivateSuperBoostAsync(CancellationToken ct)
    {
        // The Pro gate is awaited even when no orchestrator exists; in that case the method then
        // returns without any message.
        if (!await _pro.EnsureProUnlockedAsync("Super Boost Gamer 1-Clic", ct) || _superBoost is null) return;
        try
        {
            // Computed once, so the options and the Lasso update both use the same process list.
            var processes = InstalledProcessNames();
            var options = await RequestSuperBoostOptionsAsync(processes, ct);
            if (options is null) return; // Cancelado o sin nada marcado; ya se ha informado al usuario.
            // Lasso is updated only after the user has confirmed or chosen, and before activation
            // starts.
            ApplyNamesToLasso(processes);

            var result = await _superBoost.ActivateSuperBoostAsync(options, ct);
            if (result.Success) OnSuperBoostActivated(result, options);
            else { AppendLog("Error activando Super Boost: " + result.Message); _dialogs.Error("Error Super Boost", result.Message); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { ReportActionFailure("Excepción en Super Boost", string.Empty, ex); }
    }

    /// <summary>Shows the per-setting choice; falls back to asking once for the whole of it.</summary>
    private async Task<SuperBoostGamerOptions?> RequestSuperBoostOptionsAsync(IReadOnlyList<string> processes, CancellationToken ct)
    {
        // The caller has already returned when _superBoost is null.
        var preview = await _superBoost!.PreviewProfileAsync(ct);
        if (preview is null)
        {
            if (!_dialogs.Confirm("Confirmar Super Boost", "Super Boost aplicará todos sus ajustes a la vez y se revierte en bloque. ¿Quieres continuar?"))
            {
                AppendLog("Super Boost cancelado: no se cambió nada.");
                return null;
            }
            // All eight flags are true, so the whole profile is applied, with the installed games'
            // process names attached.
            return new SuperBoostGamerOptions(true, true, true, true, true, true, true, true) { GameProcessNames = processes };
        }

        var chosen = ChooseSettings(preview);
        if (chosen is null) return null;
        AppendLog($"Activando Super Boost con {chosen.Count} ajuste(s) marcado(s) [PRO]...");
        // SuperBoostChoices.ToOptions turns the ticked keys and the process names into the
        // options.
        return SuperBoostChoices.ToOptions(chosen, processes);
    }

    private void OnSuperBoostActivated(SuperBoostGamerResult result, SuperBoostGamerOptions options)
    {
        // Integer division truncates to whole megabytes; for example, 524288000 bytes gives 500
        // MB.
        var freedMb = result.StandbyMemoryFreedBytes / (1024 * 1024);
        // Each badge shows a measured result only when its option was selected and a fixed "not
        // applied" text otherwise; F1 prints one decimal, so 0.5 becomes "0.5 ms".
        TimerStatusText = options.SetTimerResolution05ms ? $"{result.TimerResolutionApplied:F1} ms (Ultra Baja Latencia)" : "No aplicado (no lo marcaste)";
        PCoresStatusText = options.UnparkAllCores ? $"Enrutado Activo ({result.CoresUnparked} núcleos)" : "No aplicado (no lo marcaste)";
        NetworkStatusText = options.ApplyNetworkGamingTweaks ? "TCP Low-Latency Activo (Nagle Off)" : "No aplicado (no lo marcaste)";
        StandbyRamStatusText = options.PurgeStandbyList ? $"Liberados {freedMb} MB" : "No aplicado (no lo marcaste)";
        // The active flag is raised only after the orchestrator reports success.
        IsSuperBoostActive = true;
        AppendLog("Super Boost Gamer Activado. Respaldo SafetyNet: " + result.RollbackSnapshotId);
        _dialogs.Info("Super Boost Gamer [PRO]", SuperBoostSummary(result, options, freedMb));
    }

    /// <summary>Lists what actually ran.</summary>
    private static string SuperBoostSummary(SuperBoostGamerResult result, SuperBoostGamerOptions options, long freedMb)
    {
        // One line per enabled option in a fixed order; options that were not ticked are left out
        // of the summary.
        var lines = new List<string>();
        if (options.SetTimerResolution05ms) lines.Add($"Temporizador: {result.TimerResolutionApplied:F1} ms");
        if (options.UnparkAllCores) lines.Add("Plan de energía de máximo rendimiento");
        if (options.BoostActiveGameProcess) lines.Add("Prioridad alta y núcleos de rendimiento para el juego");
        if (options.ForceWindowsGameMode) lines.Add("Modo Juego de Windows");
        if (options.DisableGameBarDvr) lines.Add("Grabación en segundo plano apagada");
        if (options.ApplyNetworkGamingTweaks) lines.Add("Ajustes de red");
        if (options.PurgeStandbyList) lines.Add($"Memoria en espera vaciada ({freedMb} MB)");
        if (options.CreateSafetyNetSnapshot) lines.Add("Punto de restauración creado");

        return "Super Boost activado con los ajustes que marcaste:\n\n" + string.Join("\n", lines.Select(l => "• " + l))
            + "\n\nRespaldo SafetyNet: " + result.RollbackSnapshotId + "\nSe revierte en bloque con «Revertir Super Boost».";
    }

    private async Task RevertSuperBoostAsync(CancellationToken ct)
    {
        // The revert needs an orchestrator, its own active flag and a non-empty snapshot id; if
        // any is missing it returns silently without logging.
        var snapshotId = _superBoost?.CurrentSnapshot?.SnapshotId;
        if (_superBoost is null || !_superBoost.IsSuperBoostActive || string.IsNullOrEmpty(snapshotId)) return;
        try
        {
            AppendLog("Revertiendo Super Boost Gamer con Snapshot " + snapshotId + "...");
            // On success, the badges go back to their defaults and both flags are cleared, which
            // also resets the header texts.
            if (await _superBoost.DeactivateSuperBoostAsync(snapshotId, ct))
            {
                TimerStatusText = IdleTimerText;
                PCoresStatusText = "Equilibrado";
                NetworkStatusText = "Nagle Estándar";
                StandbyRamStatusText = "En Espera";
                IsSuperBoostActive = false;
                IsSuperBoostRestored = false;
                AppendLog("Estado original restaurado con precisión atómica.");
                _dialogs.Info("Super Boost Revertido", "El sistema ha sido restaurado exactamente a su estado previo.");
            }
            else
            {
                // Partial rollback: the flag stays so "Revertir" can be pressed again to retry the pending steps.
                var failures = _superBoost.LastRollbackReport?.Summary ?? "La reversión no se completó.";
                // Uses the last rollback report's summary, or a generic text when no report
                // exists.
                AppendLog(failures);
                _dialogs.Warning("Reversión de Super Boost incompleta", failures + "\n\nSuper Boost sigue marcado como activo: puedes volver a pulsar Revertir para reintentar los pasos pendientes.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Logger.Error("Excepción al revertir Super Boost", ex); AppendLog("Excepción al revertir Super Boost: " + ex.Message); }
    }

    /// <summary>
    /// Idempotent; it only unsubscribes from the Pro event and disposes none of the injected
    /// services.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _pro.Changed -= OnProChanged;
    }

    /// <summary>
    /// Recovery comes first so the Super Boost header state is right before the GPU detection and
    /// scan awaits.
    /// </summary>
    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        await RecoverSuperBoostAsync(cancellationToken);
        if (!_gpuInfoRequested) { _gpuInfoRequested = true; await LoadGpuInfoAsync(cancellationToken); }
        // Scans only while no cards exist; a scan that found zero games leaves the count at zero,
        // so the next activation scans again.
        if (_allCards.Count == 0) await RunExclusiveAsync(c => ScanAsync(verbose: true, c), ScanErrorPrefix, cancellationToken, LogScanError);
    }

    private IAsyncRelayCommand CreateSelectionCommand(Func<CancellationToken, Task> run, string errorPrefix)
    {
        // CanExecute is false while a command is executing or while the selection blocks actions;
        // TrackCommand registers the command, and the list lets NotifySelectionCommands re-query
        // it.
        var c = new AsyncRelayCommand(ct => RunExclusiveAsync(run, errorPrefix, ct), () => !IsExecuting && SelectionAllowsActions);
        TrackCommand(c);
        _selectionCommands.Add(c);
        return c;
    }

    /// <summary>
    /// False under the empty banner. With no selection, null ?? true gives true, so the command
    /// runs and TryGetSelection asks the user to pick a game; an uninstalled selection gives false.
    /// </summary>
    private bool SelectionAllowsActions => !_showEmptyBanner && (_selected?.IsInstalled ?? true);

    private void NotifySelectionCommands()
    {
        foreach (var command in _selectionCommands) command.NotifyCanExecuteChanged();
    }

    private void LogScanError(Exception ex) => AppendLog("Error durante el escaneo de juegos: " + ex.Message);

    private void AppendLog(string message)
    {
        // Example entry: "[14:05:09] Escaneo finalizado..."; the lock covers only the add, and
        // PublishGameLog takes it again to build the text.
        lock (_logLock) _log.Add($"[{_clock():HH:mm:ss}] {message}");
        PublishGameLog();
    }

    private void ClearLog()
    {
        // Swaps in a fresh buffer under the lock instead of clearing the old one.
        lock (_logLock) _log = new CircularBuffer<string>(LogCapacity);
        PublishGameLog();
    }

    private string BuildGameLogText()
    {
        lock (_logLock)
        {
            // Copies the buffer under the lock; the text ends with a newline when there are lines
            // and is empty when there are none.
            var items = _log.ToArray();
            if (items.Length == 0) return string.Empty;
            return string.Join(Environment.NewLine, items) + Environment.NewLine;
        }
    }

    private void PublishGameLog()
    {
        // Uses the same dispatch rule as OnProChanged, because AppendLog can be called off the UI
        // thread.
        if (ShouldDispatchOnCurrentThread()) DispatchToUi(() => GameLog = BuildGameLogText());
        else GameLog = BuildGameLogText();
    }

    private async Task LoadGpuInfoAsync(CancellationToken ct)
    {
        try
        {
            // Detection continues off the UI context; the badge properties are then set on the UI
            // through DispatchToUiAsync.
            var gpu = await _gpu.DetectGpuInfoAsync(ct).ConfigureAwait(false);
            await DispatchToUiAsync(() =>
            {
                GpuBadgeText = $"GPU: {gpu.GpuName} (Driver {gpu.DriverVersion})";
                // A GPU that is neither NVIDIA nor AMD keeps the current description.
                if (gpu.IsNvidia)
                    GpuTuningDescription = "Guarda el perfil de la GPU detectada; no modifica la configuración de Windows ni del controlador.";
                else if (gpu.IsAmd)
                    GpuTuningDescription = "Guarda el perfil de la GPU detectada; no modifica la configuración de Windows ni del controlador.";
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed detection is only logged as a warning, so the badge keeps its "Detectando"
            // text.
            Logger.Warn("Error controlado al detectar la GPU", ex);
        }
    }

    private async Task ScanAsync(bool verbose, CancellationToken ct)
    {
        if (verbose) AppendLog("Iniciando escaneo de títulos eSports en Steam, Epic, Battle.net y Documentos...");
        // The scan call takes no token, so cancellation is checked right after it; a cancel during
        // the scan throws and discards the results.
        var detected = await _games.ScanSupportedGamesAsync().ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // The cards, the installed count and the verbose log lines are built off the UI thread;
        // state changes happen in one UI dispatch below.
        var cards = detected.Select(ToCard).ToList();
        // Example: 3 installed out of 12 profiles gives "3 de 12 Juegos Detectados".
        var installed = cards.Count(c => c.IsInstalled);

        if (verbose) foreach (var c in cards) AppendLog($"  • [{c.StatusBadgeText}] {c.DisplayName} - {c.OptimizationBadgeText}");

        await DispatchToUiAsync(() =>
        {
            // The field is replaced and then notified by hand, because AllCards has no setter.
            _allCards = cards;
            OnPropertyChanged(nameof(AllCards));
            // Lasso gets the installed games' names on every scan; with none, ApplyNamesToLasso
            // leaves its settings unchanged.
            ApplyNamesToLasso(InstalledProcessNames());
            GamesCountText = $"{installed} de {detected.Count} Juegos Detectados";
            StatusText = $"Escaneo completado: {installed} juegos detectados en tu equipo.";
            if (verbose) AppendLog($"Escaneo finalizado. {installed} títulos competitivos listos para sintonización.");
            ApplyFilter();
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Icon and details are looked up by game id, and every other value is copied from the detected
    /// game and its profile.
    /// </summary>
    private static GameCardViewModel ToCard(DetectedGame game) => new()
    {
        GameId = game.GameProfile.Id,
        DisplayName = game.GameProfile.DisplayName,
        LauncherType = game.GameProfile.LauncherType,
        InstallDirectory = game.InstallDirectory,
        ConfigFilePath = game.ConfigFilePath,
        IsInstalled = game.IsInstalled,
        IsOptimized = game.IsOptimized,
        GameIcon = GameCardCatalog.IconFor(game.GameProfile.Id),
        DetailsText = GameCardCatalog.DetailsFor(game.GameProfile.Id)
    };

    /// <summary>
    /// The banner appears only in detected-only mode with nothing installed; an empty full catalog
    /// shows no banner. Otherwise the current game stays selected when it is still visible, or the
    /// first visible card is chosen.
    /// </summary>
    private void ApplyFilter()
    {
        var filtered = _showDetectedOnly ? _allCards.Where(c => c.IsInstalled).ToList() : _allCards.ToList();
        VisibleCards = filtered;

        if (_showDetectedOnly && filtered.Count == 0)
        {
            ShowEmptyBanner = true;
            StatusText = "No se detectaron juegos eSports instalados en este equipo.";
            // The selection is kept, but the commands are re-queried so the banner disables them.
            NotifySelectionCommands();
            return;
        }
        ShowEmptyBanner = false;
        var currentId = _selected?.GameId;
        // Example: an uninstalled game is selected and the filter switches to detected-only; its
        // id is no longer visible, so the first installed card becomes selected.
        var reselect = filtered.FirstOrDefault(c => c.GameId == currentId) ?? filtered.FirstOrDefault();
        if (reselect is not null) Select(reselect);
        else NotifySelectionCommands();
    }

    private void Select(GameCardViewModel card)
    {
        // Matches by GameId rather than by reference, and updates every card, hidden ones
        // included, so exactly the cards with that id are marked.
        foreach (var c in _allCards) c.IsSelected = c.GameId == card.GameId;
        _selected = card;
        OnPropertyChanged(nameof(SelectedCard));

        NotifySelectionTexts();
        // The status line tells whether the chosen game can be optimized.
        StatusText = card.IsInstalled ? "Juego activo para optimizar: " + card.DisplayName : card.DisplayName + " no está instalado en tu PC.";
        NotifySelectionCommands();
    }

    /// <summary>
    /// Lists every property derived from _selected or IsPro; a new property of that kind must be
    /// added here or its binding goes stale.
    /// </summary>
    private void NotifySelectionTexts()
    {
        OnPropertyChanged(nameof(SelectedGameIcon));
        OnPropertyChanged(nameof(SelectedGameTitle));
        OnPropertyChanged(nameof(SelectedGameInstall));
        OnPropertyChanged(nameof(SelectedGameSub));
        OnPropertyChanged(nameof(OptimizeButtonText));
        OnPropertyChanged(nameof(RestoreButtonText));
        OnPropertyChanged(nameof(ApplyGpuButtonText));
        OnPropertyChanged(nameof(RestoreGpuButtonText));
    }

    private IReadOnlyList<string> InstalledProcessNames() =>
        GameProcessCatalog.ProcessNamesFor(_allCards.Where(c => c.IsInstalled).Select(c => c.GameId));

    /// <summary>Makes Process Lasso watch the given executables (no-op when the scan found none).</summary>
    private void ApplyNamesToLasso(IReadOnlyList<string> processNames)
    {
        // An empty list leaves the current Lasso settings as they are, so a scan that finds
        // nothing does not wipe earlier names.
        if (processNames.Count == 0) return;
        // The record "with" copies the current settings and replaces only GameProcessNames.
        _lasso.UpdateSettings(_lasso.CurrentSettings with { GameProcessNames = processNames });
    }

    /// <summary>Once per view model, recovers a Super Boost left active by a previous session.</summary>
    private async Task RecoverSuperBoostAsync(CancellationToken ct)
    {
        // Also returns when no orchestrator exists, without setting the flag.
        if (_superBoostRecovered || _superBoost is null) return;
        _superBoostRecovered = true;

        try
        {
            var recovered = await _superBoost.RecoverPendingAsync(ct);
            // A recovery warning is shown whether or not recovery succeeded.
            if (_superBoost.RecoveryWarning is { Length: > 0 } warning)
            {
                AppendLog(warning);
                _dialogs.Warning("Super Boost: estado anterior no recuperable", warning);
            }

            // Setting both flags makes the header show RestoredStatusText and the notice, which
            // leads the user to revert.
            if (recovered)
            {
                IsSuperBoostActive = true;
                IsSuperBoostRestored = true;
                AppendLog("Super Boost activo (restaurado de una sesión anterior). Usa Revertir para restaurar tu configuración original.");
                _dialogs.Warning("Super Boost activo", RestoredNotice);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed recovery is only logged, and both Super Boost flags stay false.
            Logger.Error("Error al recuperar el estado de Super Boost", ex);
            AppendLog("No se pudo recuperar el estado de Super Boost: " + ex.Message);
        }
    }
}
