using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Logging;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// ViewModel para la pestaña Boost.
///
/// Notas de comportamiento:
///  - <see cref="UnknownScoreText" /> y <see cref="UnknownHealthText" />
///    son la marca conservadora ("-- / 100", "No se pudo evaluar el estado del sistema")
///    que se muestra cuando la evaluación falla, para no inducir confianza.
///  - El <see cref="HealthLevel" /> usa el mapeo
///    (&gt;= 80 / &gt;= 60 / &lt; 60).
///  - Cada comando se ejecuta con el patrón
///    <c>RunExclusiveAsync</c> + manejo de excepción visible.
/// </summary>
public sealed class BoostViewModel : ViewModelBase, ITabViewModel
{
    private readonly ISystemHealthService _health;
    private readonly IMemoryCleanerService _memory;
    private readonly IGameBoosterService _booster;
    private readonly IProfileFactory _profiles;
    private readonly ISystemOptimizerService _optimizer;
    private readonly IUserDialogs _dialogs;
    private readonly IProGate _pro;

    private HealthLevel _healthLevel;
    private bool _hasLoaded;
    /// <summary>
    /// The field starts with the unknown marker, so the view never shows an invented score before
    /// the first evaluation finishes.
    /// </summary>
    private string _healthScoreText = UnknownScoreText;
    private string _healthStatusText = "Calculando estado del sistema...";
    private IReadOnlyList<string> _healthIssues = Array.Empty<string>();
    private string _boostStatusText = "Sistema listo para optimización inmediata.";

    private const string UnknownScoreText = "-- / 100";
    private const string UnknownHealthText = "No se pudo evaluar el estado del sistema";

    public BoostViewModel(
        ISystemHealthService health,
        IMemoryCleanerService memory,
        IGameBoosterService booster,
        IProfileFactory profiles,
        ISystemOptimizerService optimizer,
        IUserDialogs dialogs,
        IProGate pro,
        IAppLogger logger) : base(logger)
    {
        // Every dependency is checked here, so a missing registration fails when the view model is
        // constructed rather than on the first click.
        _health = health ?? throw new ArgumentNullException(nameof(health));
        _memory = memory ?? throw new ArgumentNullException(nameof(memory));
        _booster = booster ?? throw new ArgumentNullException(nameof(booster));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _optimizer = optimizer ?? throw new ArgumentNullException(nameof(optimizer));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _pro = pro ?? throw new ArgumentNullException(nameof(pro));

        // Both properties are derived from _pro.IsPro, so both are raised whenever the gate
        // changes. This lets the button label drop or gain the PRO suffix without rebuilding the
        // view.
        _pro.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(GameBoostButtonText));
        };

        // Every command goes through RunExclusiveAsync, so only one operation runs at a time, and
        // any non-handled exception reaches the user as an error dialog with the given prefix.
        AutoFixCommand = CreateGuardedCommand(
            ct => RunExclusiveAsync(
                AutoFixAsync,
                "Error durante la reparación:",
                ct,
                ex => ShowError("Error durante la reparación: ", ex)));

        PurgeMemoryCommand = CreateGuardedCommand(
            ct => RunExclusiveAsync(
                PurgeMemoryAsync,
                "Error al purgar memoria:",
                ct,
                ex => ShowError("Error al purgar memoria: ", ex)));

        GameBoostCommand = CreateGuardedCommand(
            ct => RunExclusiveAsync(
                GameBoostAsync,
                "Error al activar modo Gamer:",
                ct,
                ex => ShowError("Error al activar modo Gamer: ", ex)));

        StudyBoostCommand = CreateGuardedCommand(
            ct => RunExclusiveAsync(
                StudyBoostAsync,
                "Error:",
                ct,
                ex => ShowError("Error: ", ex)));

        RestoreDefaultsCommand = CreateGuardedCommand(
            ct => RunExclusiveAsync(
                RestoreDefaultsAsync,
                "Error:",
                ct,
                ex => ShowError("Error: ", ex)));
    }

    #region enlazado

    /// <summary>Comando de la reparación en 1 clic.</summary>
    public IAsyncRelayCommand AutoFixCommand { get; }

    /// <summary>Comando de la purga de memoria.</summary>
    public IAsyncRelayCommand PurgeMemoryCommand { get; }

    /// <summary>Comando del modo Gamer (requiere PRO).</summary>
    public IAsyncRelayCommand GameBoostCommand { get; }

    /// <summary>Comando del modo Estudio.</summary>
    public IAsyncRelayCommand StudyBoostCommand { get; }

    /// <summary>Comando de restauración de la configuración estándar.</summary>
    public IAsyncRelayCommand RestoreDefaultsCommand { get; }

    /// <summary>Texto del marcador grande de puntuación (ej. "83 / 100").</summary>
    public string HealthScoreText
    {
        get => _healthScoreText;
        private set => SetProperty(ref _healthScoreText, value);
    }

    /// <summary>Texto descriptivo del estado de salud del equipo.</summary>
    public string HealthStatusText
    {
        get => _healthStatusText;
        private set => SetProperty(ref _healthStatusText, value);
    }

    /// <summary>
    /// Nivel de salud clasificado (calidad por puntuación).
    /// </summary>
    public HealthLevel HealthLevel
    {
        get => _healthLevel;
        private set => SetProperty(ref _healthLevel, value);
    }

    /// <summary>Lista de incidencias detectadas.</summary>
    public IReadOnlyList<string> HealthIssues
    {
        get => _healthIssues;
        private set => SetProperty(ref _healthIssues, value);
    }

    /// <summary>
    /// Texto del panel de operaciones rápidas (Boost 1-clic).
    /// </summary>
    public string BoostStatusText
    {
        get => _boostStatusText;
        private set => SetProperty(ref _boostStatusText, value);
    }

    /// <summary>
    /// Refresca cuando se altera <see cref="IProGate.IsPro" />, para que
    /// las etiquetas de los botones reflejen el cambio sin reabrir la pestaña.
    /// </summary>
    public bool IsPro => _pro.IsPro;

    /// <summary>Indica si la primera evaluación de salud ya se completó.</summary>
    public bool HasLoaded
    {
        get => _hasLoaded;
        private set => SetProperty(ref _hasLoaded, value);
    }

    /// <summary>
    /// Texto del botón Gamer sin sufijo PRO cuando la sesión está abierta.
    /// </summary>
    public string GameBoostButtonText
        => ProLabel.Format("Activar Modo gamer (0,5 ms)", _pro.IsPro);

    /// <summary>
    /// The dialog text is the prefix followed directly by ex.Message. That is why the prefixes
    /// passed in end with a space.
    /// </summary>
    private void ShowError(string prefix, Exception ex)
        => _dialogs.Error("Error", prefix + ex.Message);

    #endregion

    /// <summary>
    /// Se dispara cuando la pestaña Boost pasa a ser visible. Mientras no
    /// haya una evaluación completada, ejecuta la evaluación de salud.
    /// </summary>
    public Task ActivateAsync(CancellationToken cancellationToken)
    {
        // HasLoaded becomes true only after a successful evaluation, so a failed or cancelled load
        // is retried each time the tab becomes visible. After the first success, activating the
        // tab does nothing.
        if (!HasLoaded)
            return RunExclusiveAsync(LoadHealthAsync, "Error al evaluar la salud:", cancellationToken, null);

        return Task.CompletedTask;
    }

    // ---- carga -----------------------------------------------------

    private async Task LoadHealthAsync(CancellationToken ct)
    {
        // The score and level are reset before evaluating, so a re-evaluation never shows the old
        // score next to the "evaluating" text.
        HealthStatusText = "Evaluando salud del sistema en tiempo real...";
        HealthScoreText = UnknownScoreText;
        HealthLevel = HealthLevel.Unknown;

        try
        {
            // The evaluation runs through Task.Run so it stays off the UI thread. Cancellation is
            // not caught below, so a cancelled load leaves HasLoaded false and the next activation
            // tries again.
            var report = await Task.Run(() => _health.EvaluateHealthAsync(ct), ct);
            ApplyReport(report);
            HasLoaded = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Sin evaluación no se muestra una puntuación inventada:
            // estado desconocido y HasLoaded a false para que vuelva a
            // intentarse la próxima vez que se active la pestaña.
            Logger.Warn("No se pudo evaluar la salud del sistema (se muestra estado desconocido, sin puntuación).", ex);
            HealthStatusText = UnknownHealthText;
            HealthScoreText = UnknownScoreText;
            HealthLevel = HealthLevel.Unknown;
            HealthIssues = Array.Empty<string>();
            HasLoaded = false;
        }
    }

    /// <summary>
    /// Mapea el informe a la vista
    /// (score &gt;= 80 / &gt;= 60 / &lt; 60).
    /// </summary>
    private void ApplyReport(SystemHealthReport report)
    {
        // For a score of 83 the text is "83 / 100".
        HealthScoreText = $"{report.Score} / 100";

        // The thresholds are inclusive and checked top-down: 80 is Good, 79 is Fair, 60 is Fair
        // and 59 is Poor. Scores are not clamped, so a negative score maps to Poor and anything
        // above 100 maps to Good.
        var (level, statusText) = report.Score switch
        {
            >= 80 => (HealthLevel.Good, "Excelente estado general de rendimiento y seguridad."),
            >= 60 => (HealthLevel.Fair, "Estado regular. Se recomienda limpieza y optimización."),
            _ => (HealthLevel.Poor, "Rendimiento degradado o advertencias críticas.")
        };

        HealthLevel = level;
        HealthStatusText = statusText;

        // An empty issue list is replaced by a single reassurance line, so after a successful
        // evaluation the list is never empty. Only the failure path clears it.
        HealthIssues = report.IssuesList.Count > 0
            ? report.IssuesList
            : new[] { "No se detectaron anomalías críticas ni sobrecargas en el sistema." };
    }

    // ---- comandos --------------------------------------------------

    private async Task AutoFixAsync(CancellationToken ct)
    {
        HealthStatusText = "Ejecutando reparación clínica en 1 clic...";
        var report = await Task.Run(() => _health.AutoFixAsync(ct), ct);

        // A failed re-evaluation is caught inside LoadHealthAsync and does not throw here, so the
        // success dialog still appears. Its score comes from the AutoFix report and may differ
        // from the one the tab now shows.
        await LoadHealthAsync(ct);

        _dialogs.Info(
            "JaldeZo • AutoFix",
            $"¡Reparación clínica completada con éxito!\n\n" +
            $"Puntuación actual: {report.Score}/100");
    }

    private async Task PurgeMemoryAsync(CancellationToken ct)
    {
        BoostStatusText = "Purgando lista de espera (Standby) y working sets...";
        // Both boolean arguments are passed as true on every purge. The standby result is read
        // back from StandbyListPurged.
        var result = await Task.Run(() => _memory.CleanMemoryAsync(true, true, ct), ct);

        // F0 rounds to whole megabytes and F1 to one decimal. For example, 1234.56 prints as
        // "1235" and 1234.56 MB freed prints as "1234.6".
        BoostStatusText = $"Memoria purgada en {result.DurationMs:F0}ms: {result.MemoryFreedMb:F1} MB liberados (Inicial: {result.FreeMemoryMbBefore:F0} MB libres -> Final: {result.FreeMemoryMbAfter:F0} MB libres).";
        _dialogs.Info(
            "Memoria Optimizada",
            $"Purga de memoria completada con éxito:\n\n" +
            $"  Memoria libre antes: {result.FreeMemoryMbBefore:F0} MB\n" +
            $"  Memoria libre después: {result.FreeMemoryMbAfter:F0} MB\n" +
            $"  Total recuperado: {result.MemoryFreedMb:F1} MB\n" +
            $"  Standby purgado: {(result.StandbyListPurged ? "Sí" : "No")}");
    }

    private async Task GameBoostAsync(CancellationToken ct)
    {
        // When PRO is not unlocked the command returns without touching BoostStatusText, so the
        // previous status text stays visible.
        if (!await _pro.EnsureProUnlockedAsync("Modo gamer (0,5 ms)", ct))
            return;

        BoostStatusText = "Aplicando modo Gamer Definitivo (temporizador de 0,5 ms, Plan Máximo Rendimiento, Sin GameDVR)...";
        var state = await _booster.EnableGameBoostAsync(ct);

        // Each flag is reported separately because the booster can apply some tweaks and not
        // others on a given machine.
        BoostStatusText = $"Modo Gamer activo: Temporizador 0,5 ms ({Flag(state.TimerResolutionAdjusted)}), Plan Máximo ({Flag(state.PowerPlanApplied)}), GameDVR Desactivado ({Flag(state.GameDvrDisabled)}), HAGS ({Flag(state.HagsEnabled)}).";

        _dialogs.Info("Modo Gamer Activo", BuildGameBoostDialog(state));
    }

    /// <summary>
    /// Construye el texto honesto del diálogo del Modo gamer: solo lista
    /// los ajustes que se aplicaron de verdad en este equipo concreto.
    /// </summary>
    private static string BuildGameBoostDialog(GameBoostState state)
    {
        // Only tweaks whose flag is true are listed. If none were applied, the dialog says so
        // instead of showing an empty heading.
        var applied = new List<string>();
        if (state.TimerResolutionAdjusted)
            applied.Add("  Resolución de reloj global: 0,5 ms (timeBeginPeriod / NtSetTimerResolution)");
        if (state.PowerPlanApplied)
            applied.Add("  Esquema de energía: Rendimiento Máximo (Ultimate Performance)");
        if (state.GameDvrDisabled)
            applied.Add("  Grabación en segundo plano GameDVR: Desactivada");
        if (state.HagsEnabled)
            applied.Add("  HAGS: cambio aplicado; requiere reiniciar para surtir efecto");

        return applied.Count > 0
            ? "Ajustes del modo Gamer aplicados:\n\n" + string.Join("\n", applied)
            : "No se pudo aplicar ningún ajuste del modo Gamer en este equipo.";
    }

    /// <summary>
    /// False is shown as "N/A" rather than as an error, because a tweak that was not applied is
    /// reported, not treated as a failure.
    /// </summary>
    private static string Flag(bool ok) => ok ? "OK" : "N/A";

    private async Task StudyBoostAsync(CancellationToken ct)
    {
        BoostStatusText = "Activando perfil Productividad / Estudio...";
        // A new Productivity profile is created on every run and is not cached.
        var profile = _profiles.CreateProfile(ProfileType.Productivity);
        var result = await _optimizer.ApplyProfileAsync(profile, ct);

        // ServicesModified can be zero. The dialog text is the same whatever the count.
        BoostStatusText = $"Modo Estudio / Productividad activado: {result.ServicesModified} servicios optimizados.";
        _dialogs.Info(
            "Modo Estudio",
            "Modo Estudio / Productividad aplicado. El sistema priorizará silencio térmico y memoria para tus tareas.");
    }

    private async Task RestoreDefaultsAsync(CancellationToken ct)
    {
        BoostStatusText = "Restaurando parámetros de energía y servicios...";
        // Restoring goes through the booster service, so it only covers what that service resets.
        await _booster.RestoreDefaultStateAsync(ct);

        BoostStatusText = "Configuración restaurada a valores estándar.";
        _dialogs.Info("Restaurado", "Configuración restaurada con éxito.");
    }
}
