using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Measurements;
using JaldeZo.Core.Models;
using JaldeZo.Services.Hardware;
using JaldeZo.Ui.Bootstrap;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ViewModels;

public sealed class HardwareViewModel : ViewModelBase, ITabViewModel
{
    private readonly IHardwareMonitorService _hardware;
    private readonly HardwareSnapshotCache _snapshotCache;
    private readonly IUserDialogs _dialogs;
    private readonly IElevationService? _elevation;

    private HardwareDisplay _display = HardwareDisplay.Loading;
    private IReadOnlyList<ThermalAssessment> _sensors = Array.Empty<ThermalAssessment>();
    private JaldeZo.Core.Models.HardwareSnapshot? _snapshot;
    private bool _hasLoaded;
    // IsExecuting bloquea mientras RefreshCommand corre, así que el sondeo
    // periódico se auto-omitiría siempre con la pantalla Hardware abierta y los
    // sensores quedarían congelados. Este guardia desacopla el sondeo de ese
    // estado ocupado, limitándolo a un intento concurrente.
    private int _pollInFlight;
    private static readonly TimeSpan PollLogInterval = TimeSpan.FromMinutes(1);
    private DateTime? _lastPollLogUtc;

    // En producción = UtcNow.
    internal Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public HardwareViewModel(IHardwareMonitorService hardware, HardwareSnapshotCache snapshotCache, IUserDialogs dialogs, IAppLogger logger, IUiDispatcher? ui = null, IElevationService? elevation = null)
        : base(logger, ui)
    {
        _hardware = hardware ?? throw new ArgumentNullException(nameof(hardware));
        _snapshotCache = snapshotCache ?? throw new ArgumentNullException(nameof(snapshotCache));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _elevation = elevation;
        RefreshCommand = CreateGuardedCommand(ct => RunExclusiveAsync(t => LoadAsync(forceRefresh: true, t), "Error al cargar telemetría de hardware:", ct, ShowError));
        ShowCpuDriverHelpCommand = new RelayCommand(ShowCpuDriverHelp);
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IRelayCommand ShowCpuDriverHelpCommand { get; }

    public bool HasLoaded
    {
        get => _hasLoaded;
        private set => SetProperty(ref _hasLoaded, value);
    }

    public HardwareDisplay Display
    {
        get => _display;
        internal set => SetProperty(ref _display, value);
    }

    public IReadOnlyList<ThermalAssessment> Sensors
    {
        get => _sensors;
        private set => SetProperty(ref _sensors, value);
    }

    public Task ActivateAsync(CancellationToken cancellationToken)
    {
        return _hasLoaded ? Task.CompletedTask : RunExclusiveAsync(t => LoadAsync(forceRefresh: false, t), "Error al cargar telemetría de hardware:", cancellationToken, ShowError);
    }

    /// <summary>
    /// Sondeo periódico de sensores. Reutiliza <see cref="LoadAsync"/> sin
    /// forzar la re-lectura de la instantánea estática. Se omite si Hardware
    /// está ocupado o si ya hay un sondeo en curso; un fallo se registra como
    /// aviso, como mucho uno por minuto, y el siguiente sondeo lo reintenta.
    /// </summary>
    public async Task RefreshSensorsAsync(CancellationToken ct = default)
    {
        // A user-triggered refresh that is running already reads the sensors, so the poll steps
        // aside instead of queueing behind it.
        if (IsExecuting || Interlocked.CompareExchange(ref _pollInFlight, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // Polls reuse the cached snapshot and only reread sensors; the static snapshot is
            // reread only by RefreshCommand or on first load.
            await LoadAsync(forceRefresh: false, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancelación del ciclo de vida de la ventana: se absorbe.
        }
        catch (Exception ex)
        {
            LogPollFailure(ex);
        }
        finally
        {
            Interlocked.Exchange(ref _pollInFlight, 0);
        }
    }

    private void LogPollFailure(Exception ex)
    {
        var now = Clock();
        // Repeated failures on each tick would flood the log, so a warning is written at most once
        // per PollLogInterval; the first failure always logs.
        if (_lastPollLogUtc.HasValue && now - _lastPollLogUtc.Value < PollLogInterval)
        {
            return;
        }

        _lastPollLogUtc = now;
        Logger.Warn("Fallo en el sondeo de sensores de hardware (se reintentará; aviso limitado a uno por minuto).", ex);
    }

    private async Task LoadAsync(bool forceRefresh, CancellationToken ct)
    {
        // Leer los sensores puede bloquear; la lectura va a un hilo de pool para
        // no bloquear el hilo de la interfaz.
        if (UiDispatcher != null)
        {
            // A local copy is used because the field is written only inside the UI dispatch, after
            // the pool-thread reads finish.
            var snapshot = _snapshot;
            if (snapshot is null || forceRefresh)
            {
                snapshot = await Task.Run(() => _hardware.GetHardwareSnapshotAsync(ct), ct).ConfigureAwait(false);
                // The shared cache is updated as soon as a fresh snapshot is read, before the
                // display is built, so other readers see it even if building the display fails.
                _snapshotCache.Update(snapshot);
            }

            var sensorsRaw = await Task.Run(() => _hardware.GetSensorReadingsAsync(ct), ct).ConfigureAwait(false);
            var assessments = ThermalTableBuilder.Build(sensorsRaw);
            // One diagnosis call feeds both the notice and the note, so the two cannot disagree
            // within a single refresh.
            var cpuDiag = CpuDiagnosis();
            var display = HardwareDisplayBuilder.Build(snapshot, assessments, sensorsRaw, _elevation?.IsElevated, cpuUnavailableDetail: cpuDiag?.Message, cpuDiagnosis: cpuDiag);

            // After ConfigureAwait(false) this code may be on a pool thread, so all bound
            // properties are set through the dispatcher together.
            await DispatchToUiAsync(() =>
            {
                _snapshot = snapshot;
                Sensors = assessments;
                Display = display;
                HasLoaded = true;
            }, ct).ConfigureAwait(false);
        }
        else
        {
            // Mismo principio sin despachador: la lectura va a un hilo de pool y
            // se continúa en el contexto del llamador (ConfigureAwait(true)).
            if (_snapshot is null || forceRefresh)
            {
                // Without a dispatcher the continuation returns to the caller's context, so the
                // field is written directly there.
                _snapshot = await Task.Run(() => _hardware.GetHardwareSnapshotAsync(ct), ct).ConfigureAwait(true);
                _snapshotCache.Update(_snapshot);
            }

            var sensorsRaw = await Task.Run(() => _hardware.GetSensorReadingsAsync(ct), ct).ConfigureAwait(true);
            var assessments = ThermalTableBuilder.Build(sensorsRaw);
            var cpuDiag = CpuDiagnosis();
            var display = HardwareDisplayBuilder.Build(_snapshot, assessments, sensorsRaw, _elevation?.IsElevated, cpuUnavailableDetail: cpuDiag?.Message, cpuDiagnosis: cpuDiag);

            if (ShouldDispatchOnCurrentThread())
            {
                await DispatchToUiAsync(() =>
                {
                    Sensors = assessments;
                    Display = display;
                    HasLoaded = true;
                }, ct).ConfigureAwait(false);
            }
            else
            {
                Sensors = assessments;
                Display = display;
                HasLoaded = true;
            }
        }
    }

    /// <summary>
    /// Diagnóstico del driver de sensores del CPU, leído desde el motor. null si
    /// el motor no lo expone, no hay problema o el diagnóstico falla. La misma
    /// lectura decide el aviso del display y el texto del estado no disponible.
    /// </summary>
    private SensorDriverDiagnosis? CpuDiagnosis()
    {
        try
        {
            // A service that does not implement the diagnostics interface counts as having no
            // problem.
            var diag = (_hardware as ISensorDriverDiagnostics)?.DiagnoseCpuSensors() ?? SensorDriverDiagnosis.None;
            return diag.HasProblem ? diag : null;
        }
        catch (Exception ex)
        {
            // Un fallo del diagnóstico no debe tumbar la pantalla de hardware, pero
            // conviene dejar rastro: el texto "no disponible" confunde si la causa
            // era este fallo y no la lectura del driver.
            Logger.Warn("No se pudo diagnosticar el controlador de sensores.", ex);
            return null;
        }
    }

    private void ShowCpuDriverHelp()
    {
        // Help text includes the admin steps if the last display asked for them or the process is
        // known not to be elevated; an unknown elevation state does not.
        var needsAdmin = Display.CpuNeedsAdmin || _elevation?.IsElevated == false;
        _dialogs.Info("Cómo instalar el controlador PawnIO", CpuSensorHelpText.Build(needsAdmin));
    }

    private void ShowError(Exception ex) => _dialogs.Warning("Hardware", $"Error al cargar telemetría de hardware: {ex.Message}");
}
