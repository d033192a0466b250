/*
 * Loads one system health report through the injected service and exposes its figures as display
 * strings. Each string shows a placeholder such as "--" until a report exists. Activation runs the
 * refresh command only until the first load succeeds; after that only the command reloads. Every
 * text property reads the shared report field, so a load replaces the report and then raises a
 * single change for all properties.
 */
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.Services;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Panel de inicio: la puntuación de salud del sistema y sus cifras (basura, programas de inicio,
/// memoria en espera, procesos sospechosos) con las acciones recomendadas.
/// </summary>
public sealed class DashboardViewModel : ViewModelBase, ITabViewModel
{
    private readonly ISystemHealthService _health;
    private SystemHealthReport? _report;
    private bool _hasLoaded;

    public DashboardViewModel(ISystemHealthService health, IAppLogger logger, IUiDispatcher? ui = null)
        : base(logger, ui)
    {
        _health = health ?? throw new ArgumentNullException(nameof(health));
        RefreshCommand = CreateGuardedCommand(ct => RunExclusiveAsync(LoadAsync, "No se pudo evaluar el sistema:", ct));
        StatusText = "Evaluando el sistema...";
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public bool HasLoaded { get => _hasLoaded; private set => SetProperty(ref _hasLoaded, value); }

    public string ScoreText => _report is null ? "-- / 100" : $"{_report.Score} / 100";
    public string JunkText => _report is null ? "--" : CleaningCategoryItem.FormatBytes(_report.JunkBytesFound);
    public string StartupAppsText => _report?.StartupAppsCount.ToString() ?? "--";
    public string StandbyMemoryText => _report is null ? "--" : $"{_report.StandbyMemoryMb} MB";
    public string SecurityAnomaliesText => _report?.SecurityAnomaliesCount.ToString() ?? "--";
    public IReadOnlyList<string> Issues => _report?.IssuesList ?? Array.Empty<string>();
    public IReadOnlyList<string> RecommendedActions => _report?.RecommendedActions ?? Array.Empty<string>();

    /// <summary>Evalúa una vez; después solo con Actualizar.</summary>
    public Task ActivateAsync(CancellationToken cancellationToken) =>
        HasLoaded ? Task.CompletedTask : RefreshCommand.ExecuteAsync(null);

    private async Task LoadAsync(CancellationToken ct)
    {
        // Task.Run keeps the evaluation off the UI thread. ConfigureAwait(true) resumes on the
        // captured context so the property updates below run there.
        SystemHealthReport report = await Task.Run(() => _health.EvaluateHealthScoreAsync(ct), ct).ConfigureAwait(true);
        _report = report;
        // An empty property name tells bindings that every property changed, which refreshes all
        // the report-derived texts in one notification.
        OnPropertyChanged(string.Empty);
        // This is set only after a successful evaluation. If the evaluation throws, HasLoaded
        // stays false and the next activation tries again.
        HasLoaded = true;
        StatusText = report.IssuesList.Count == 0 ? "Todo en orden." : $"{report.IssuesList.Count} aspectos a mejorar.";
    }
}
