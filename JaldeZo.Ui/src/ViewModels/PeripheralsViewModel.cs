using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Lifecycle;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Tab "Peripheral & Display Telemetry": display telemetry, mouse polling rate,
/// keyboard telemetry, gamepad telemetry and the synthetic-lag latency matrix. This ViewModel
/// only orchestrates acquisition and publishes UI-thread-safe results.
///
/// Threading: <see cref="LoadAsync"/> awaits the display service and reads the keyboard and
/// gamepad snapshots before touching any bound property; the already-computed values are then
/// applied on the UI thread through <see cref="ViewModelBase.DispatchToUiAsync"/>.
/// </summary>
/// Lifetime / dispose order:
///   * The Raw Input window, gamepad thread and mouse poll thread live in
///     <see cref="IPeripheralMonitorService"/>, which this ViewModel does not own; it
///     subscribes to the monitor's events while a bench is running.
///   * <see cref="Dispose"/> detaches the stat/gamepad subscriptions, so a late worker
///     event can no longer reach a disposed instance, and then stops any running bench on a
///     background task exposed as <see cref="StopMonitorsTask"/>.
public sealed class PeripheralsViewModel : ViewModelBase, ITabViewModel, IDisposable
{
    // ~20 Hz cap for high-frequency peripheral UI updates. The Raw Input mouse poll
    // worker and the gamepad thread emit events continuously (raw mouse report rate), but the
    // bench readouts only need a modest refresh rate: a 50 ms floor coalesces a thousands-of-Hz
    // event stream into ~20 repaints/s instead of dispatching one UI write per event.
    private static readonly TimeSpan UiThrottleInterval = TimeSpan.FromMilliseconds(50);
    private readonly IUiDispatcher _ui;
    private readonly IUserDialogs _dialogs;
    private readonly IDisplayTelemetryService? _displays;
    private readonly IPeripheralMonitorService? _monitor;
    private readonly ISuperBoostGamerOrchestrator? _superBoost;
    private readonly UpdateThrottle _mouseThrottle; // throttles mouse UI refresh
    private readonly UpdateThrottle _gamepadThrottle; // throttles gamepad UI refresh
    private IReadOnlyList<DisplayTelemetryInfo> _cachedDisplays = Array.Empty<DisplayTelemetryInfo>();
    private IReadOnlyList<string> _displayOptions = Array.Empty<string>();
    private IReadOnlyList<PollingDeviceRow> _devices = Array.Empty<PollingDeviceRow>();
    private DisplayTelemetryInfo? _currentDisplay;
    private MousePollingRateStats? _mouseStats;
    private bool _mouseInstantHzFrozen;
    private int _selectedDisplayIndex = -1;
    private DisplayCard _display = DisplayCard.Empty;
    private MouseBenchView _mouse = MouseBenchView.Empty;
    private KeyboardView _keyboard = KeyboardView.Empty;
    private GamepadView _gamepad = GamepadView.Empty;
    private LatencyMatrix _latency = LatencyMatrix.Empty;
    private bool _isMouseBenchRunning;
    private bool _isGamepadBenchRunning;
    private readonly IWindowActivationState? _activation;
    private bool _isMainWindowActive = true;
    private bool _disposed;

    public PeripheralsViewModel(
        IUiDispatcher ui,
        IUserDialogs dialogs,
        IAppLogger logger,
        IDisplayTelemetryService? displays = null,
        IPeripheralMonitorService? monitor = null,
        ISuperBoostGamerOrchestrator? superBoost = null,
        UpdateThrottle? mouseThrottle = null,
        UpdateThrottle? gamepadThrottle = null,
        IWindowActivationState? activation = null)
        : base(logger, ui)
    {
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _displays = displays;
        _monitor = monitor;
        _superBoost = superBoost;
        // Each throttle is separate, so heavy mouse traffic cannot starve gamepad repaints and
        // vice versa.
        _mouseThrottle = mouseThrottle ?? new UpdateThrottle(UiThrottleInterval, null);
        _gamepadThrottle = gamepadThrottle ?? new UpdateThrottle(UiThrottleInterval, null);

        _activation = activation;
        // With no activation source the window counts as active, so the background warning never
        // appears.
        _isMainWindowActive = activation?.IsActive ?? true;

        if (activation is not null)
        {
            activation.Activated += OnWindowActivated;
            activation.Deactivated += OnWindowDeactivated;
        }

        // Refresh, activation and both toggles go through RunExclusiveAsync, so a load and a bench
        // toggle are not meant to overlap.
        RefreshCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(LoadAsync, "Error al cargar telemetría de periféricos:", ct, null));

        ToggleMouseBenchCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(ToggleMouseBenchAsync, "Error al alternar benchmark de ratón:", ct,
                ex => ShowToggleError("Error al alternar benchmark de ratón: ", ex)));

        ToggleGamepadBenchCommand = CreateGuardedCommand(ct =>
            RunExclusiveAsync(ToggleGamepadBenchAsync, "Error al alternar benchmark de mando:", ct,
                ex => ShowToggleError("Error al alternar benchmark de mando: ", ex)));
    }

    /// <summary>
    /// Supplies the main window handle for Raw Input registration when the mouse bench starts.
    /// </summary>
    public Func<nint>? WindowHandleProvider { get; set; }

    /// <summary>
    /// Per-device polling rows: one row per Raw-Input-reported mouse/keyboard plus
    /// connected gamepads. Snapshot taken and re-assigned on the UI thread per throttled
    /// event, so the bindable view is always the newest snapshot.
    /// </summary>
    public IReadOnlyList<PollingDeviceRow> Devices
    {
        get => _devices;
        private set
        {
            if (SetProperty(ref _devices, value))
            {
                // HasDevices depends on the list, so it is raised only when the list reference
                // actually changes.
                OnPropertyChanged(nameof(HasDevices));
            }
        }
    }

    /// <summary>
    /// True when at least one device row is available — drives the per-device
    /// sub-section's visibility in the XAML.
    /// </summary>
    public bool HasDevices => _devices.Count > 0;

    /// <summary>
    /// The mouse's user-declared nominal polling rate in Hz (e.g. 1000), or null if
    /// unset. Passed to each per-device row so it can be compared with the measured rate.
    /// </summary>
    public double? DeclaredPollingHz { get; set; }

    /// <summary>
    /// Tooltip/help text attached to the polling-rate readout, stating the measurement's
    /// precision/limitations honestly: counted (not timestamped) at 250 ms / 1 s windows,
    /// activity-only for a mouse, and inferred via XInput when no HID reports exist.
    /// </summary>
    public string MeasurementNote =>
        "La tasa se calcula por recuento de informes de Raw Input en ventanas de tiempo " +
        "(250 ms y 1 s), no por el intervalo entre mensajes. Los informes llegan en lotes " +
        "sin marca de tiempo individual, así que el jitter se deriva de la variación entre " +
        "ventanas. El ratón solo informa mientras se mueve (muévelo en círculos rápidos). " +
        "El Hz promedio cuenta solo los tramos con movimiento (últimos 5 s activos), no el " +
        "tiempo total; el pico máx es una ráfaga puntual, mientras que el pico sostenido 1 s " +
        "es la tasa mantenida durante un segundo de movimiento continuo y el P95 es el " +
        "percentil 95 de las ventanas activas de 250 ms. Si un mando no entrega informes HID, " +
        "la cifra es estimada vía XInput (máx. ≈1000 Hz) y no la tasa real del hardware. " +
        "Windows puede limitar la tasa de entrada del ratón a las aplicaciones en segundo " +
        "plano: mide siempre con esta ventana en primer plano y el cursor dentro del recuadro " +
        "(las muestras con la ventana inactiva se descartan).";

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand ToggleMouseBenchCommand { get; }

    public IAsyncRelayCommand ToggleGamepadBenchCommand { get; }

    public IReadOnlyList<string> DisplayOptions
    {
        get => _displayOptions;
        private set => SetProperty(ref _displayOptions, value);
    }

    public int SelectedDisplayIndex
    {
        get => _selectedDisplayIndex;
        set
        {
            // Out-of-range values, including -1 from a cleared selector, are ignored, so the
            // previous selection and card stay shown.
            if (value < 0 || value >= _cachedDisplays.Count)
            {
                return;
            }

            if (SetProperty(ref _selectedDisplayIndex, value))
            {
                ShowDisplay(_cachedDisplays[value]);
            }
        }
    }

    public DisplayCard Display
    {
        get => _display;
        private set => SetProperty(ref _display, value);
    }

    public MouseBenchView Mouse
    {
        get => _mouse;
        private set => SetProperty(ref _mouse, value);
    }

    public KeyboardView Keyboard
    {
        get => _keyboard;
        private set => SetProperty(ref _keyboard, value);
    }

    public GamepadView Gamepad
    {
        get => _gamepad;
        private set => SetProperty(ref _gamepad, value);
    }

    public LatencyMatrix Latency
    {
        get => _latency;
        private set => SetProperty(ref _latency, value);
    }

    public bool IsMouseBenchRunning
    {
        get => _isMouseBenchRunning;
        private set
        {
            if (SetProperty(ref _isMouseBenchRunning, value))
            {
                OnPropertyChanged(nameof(MouseBenchButtonText));
                OnPropertyChanged(nameof(MouseBenchStatusText));
                OnPropertyChanged(nameof(ShowBackgroundWarning));
            }
        }
    }

    public bool IsGamepadBenchRunning
    {
        get => _isGamepadBenchRunning;
        private set
        {
            if (SetProperty(ref _isGamepadBenchRunning, value))
            {
                OnPropertyChanged(nameof(GamepadBenchButtonText));
            }
        }
    }

    public bool IsMainWindowActive
    {
        get => _isMainWindowActive;
        private set
        {
            if (SetProperty(ref _isMainWindowActive, value))
            {
                OnPropertyChanged(nameof(ShowBackgroundWarning));
            }
        }
    }

    public bool ShowBackgroundWarning => _isMouseBenchRunning && !_isMainWindowActive;

    public string BackgroundWarningText =>
        "JaldeZo está en segundo plano: Windows reduce la tasa de entrada del ratón a las " +
        "apps en segundo plano. Vuelve a esta ventana y mueve el ratón dentro del recuadro para " +
        "medir.";

    public string MouseBenchButtonText => IsMouseBenchRunning
        ? "Detener Benchmark"
        : "Iniciar Benchmark de Ratón";

    public string MouseBenchStatusText => IsMouseBenchRunning
        ? "MUESTREANDO"
        : "DETENIDO";

    public string GamepadBenchButtonText => IsGamepadBenchRunning
        ? "Detener Benchmark de Mando"
        : "Iniciar Benchmark de Mando";

    public Task ActivateAsync(CancellationToken cancellationToken)
        => RunExclusiveAsync(LoadAsync, "Error al cargar telemetría de periféricos:", cancellationToken, null);

    /// <summary>
    /// Thread-safe mouse-report sample entry-point for the window's Raw Input hook.
    /// </summary>
    public void RecordMouseSample(long timestampTicks)
    {
        // Samples are forwarded only while the mouse monitor runs and the instance is not
        // disposed; otherwise they are dropped.
        if (!_disposed && _monitor is { IsMonitoring: true })
        {
            _monitor.RecordMouseSample(timestampTicks);
        }
    }

    /// <summary>
    /// Cursor-position readout, wired to the view's MouseMove for live feedback. Updates the
    /// live-feedback string directly — polling itself is purely mouse-report driven.
    /// </summary>
    public void NotifyPointerMoved(int x, int y)
    {
        // The pointer readout changes only during a mouse bench, so the last position stays
        // visible after stopping.
        if (_monitor is { IsMonitoring: true })
        {
            Mouse = Mouse with { LiveFeedback = $"Moviendo en: {x}, {y}" };
        }
    }

    /// <summary>
    /// Applies freshly sampled mouse polling stats (e.g. from the monitor's
    /// MouseStatsUpdated event) and re-derives the latency matrix.
    /// </summary>
    public void ApplyMouseStats(MousePollingRateStats stats)
    {
        if (_disposed)
        {
            return;
        }

        _mouseStats = stats;
        var view = MouseBenchView.From(stats);
        // Once benchmaking has stopped, the live report rate is no longer sampled, so
        // InstantHz would otherwise freeze on the last value. After Stop, pin InstantHz to
        // "—" so the frozen reading is unmistakable; the cumulative stats (AvgHz/Jitter/...)
        // are still shown, marked as inactive.
        Mouse = _mouseInstantHzFrozen ? Frozen(view) : view;
        UpdateLatency();
    }

    /// <summary>
    /// Returns a copy of <paramref name="view"/> with InstantHz pinned to the inactive
    /// placeholder so a post-Stop frozen value is visibly distinguishable from live data.
    /// </summary>
    private static MouseBenchView Frozen(MouseBenchView view) =>
        view with { InstantHz = "—", IsActive = false };

    /// <summary>
    /// Background task that stops the monitors after dispose, so a caller (e.g. window close)
    /// can await it for a graceful shutdown instead of racing the worker threads.
    /// </summary>
    public Task? StopMonitorsTask { get; private set; }

    /// <summary>
    /// Public entry-point for a caller (e.g. window close) to stop any running mouse or
    /// gamepad bench on a background task. Returns that task so a caller can await it for a
    /// graceful shutdown.
    /// </summary>
    public Task StopMonitorsAsync()
    {
        if (_monitor is null)
        {
            return Task.CompletedTask;
        }

        // Each call starts a new stop task and overwrites StopMonitorsTask, so awaiting the
        // property only observes the latest call.
        StopMonitorsTask = StopMonitorsInBackground(_monitor);
        return StopMonitorsTask;
    }

    private Task StopMonitorsInBackground(IPeripheralMonitorService monitor)
    {
        return Task.Run(async () =>
        {
            // Only stop what is actually running: skipping a not-running monitor avoids
            // needless work on the shutdown path when polling was never started.
            try
            {
                // The field and the monitor's own flag are both checked so a bench started outside
                // this ViewModel, or a field out of step with the monitor, is still stopped.
                if (_isMouseBenchRunning || monitor.IsMonitoring)
                {
                    await monitor.StopMonitoringAsync().ConfigureAwait(false);
                }

                // Same double check for the gamepad worker; both stops run in sequence, and a
                // failing mouse stop skips the gamepad stop because both share one try block.
                if (_isGamepadBenchRunning || monitor.IsGamepadMonitoring)
                {
                    await monitor.StopGamepadMonitoringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Best-effort dispose-path drain: a failed monitor stop must not surface as an
                // unobserved faulted task. Logged, then swallowed.
                Logger.Warn("Error al detener los monitores de periféricos", ex);
            }
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_activation is not null)
        {
            _activation.Activated -= OnWindowActivated;
            _activation.Deactivated -= OnWindowDeactivated;
        }

        if (_monitor is null)
        {
            return;
        }

        // Detach stat events synchronously so a background monitor thread stopping later cannot touch a disposed instance.
        _monitor.MouseStatsUpdated -= OnMouseStatsUpdated;
        _monitor.GamepadStatsUpdated -= OnGamepadStatsUpdated;

        // Stop the monitor off the UI thread; the task is kept so a caller can await it and any stop fault is logged.
        StopMonitorsTask = StopMonitorsInBackground(_monitor);
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // Acquire the display list and the keyboard/gamepad snapshots first, without touching
        // any bound property; only the already-computed results are applied on the UI thread below.
        var displays = _displays is not null
            ? await _displays.GetActiveDisplaysAsync(ct).ConfigureAwait(false)
            : null;

        // Null marks a snapshot that was not taken, so the UI keeps its previous keyboard and
        // gamepad views when no monitor is present.
        KeyboardView? keyboard = null;
        GamepadView? gamepad = null;
        if (_monitor is not null)
        {
            // Both snapshots are read on the calling thread after the display await;
            // ConfigureAwait(false) means this may be a pool thread, so only plain values are
            // built here and bound properties are set in the dispatched callback.
            keyboard = KeyboardView.From(_monitor.GetKeyboardTelemetry());
            gamepad = DescribeGamepads(_monitor.GetConnectedGamepads());
        }

        // Apply the already-computed view models on the UI thread. No device enumeration runs
        // inside the dispatched callback.
        await DispatchToUiAsync(() =>
        {
            if (displays is not null)
            {
                ApplyDisplays(displays);
            }

            if (keyboard is not null)
            {
                Keyboard = keyboard;
            }

            if (gamepad is not null)
            {
                Gamepad = gamepad;
            }

            UpdateLatency();
        }, ct).ConfigureAwait(false);
    }

    private void ApplyDisplays(IReadOnlyList<DisplayTelemetryInfo> displays)
    {
        _cachedDisplays = displays;
        var primary = displays.FirstOrDefault(d => d.IsPrimary) ?? displays.FirstOrDefault();

        // Reset the backing field directly so the assignment below always registers as a
        // change and shows the new display, even when it lands on the same index as before.
        _selectedDisplayIndex = -1;
        DisplayOptions = displays
            .Select(FormatDisplayOption)
            .ToList();

        // An empty list leaves the index at -1 and clears the card and current display, so
        // UpdateLatency falls back to its default frame period.
        if (primary is null)
        {
            _currentDisplay = null;
            Display = DisplayCard.Empty;
            return;
        }

        // SelectedDisplayIndex setter updates the backing field and calls ShowDisplay(primary)
        // once — do NOT follow with a direct ShowDisplay(primary) call (double-invocation regression).
        SelectedDisplayIndex = displays.ToList().IndexOf(primary);
    }

    private static string FormatDisplayOption(DisplayTelemetryInfo d)
        => $"{d.DeviceName}: {d.Width}x{d.Height} @ {d.RefreshRateHz:F0}Hz ({d.FrameTimeMs:F2}ms)"
            + (d.IsPrimary ? " [Principal]" : string.Empty);

    private void ShowDisplay(DisplayTelemetryInfo info)
    {
        _currentDisplay = info;
        Display = DisplayCard.From(info);
        UpdateLatency();
    }

    private GamepadView DescribeGamepads(IReadOnlyList<GamepadTelemetryInfo> pads)
    {
        if (pads.Count == 0)
        {
            // An empty pad list gives a fixed "none detected" view with the connected flag false.
            return new GamepadView("0 Mandos Detectados", "Ningún mando activo detectado vía XInput / DirectInput", false);
        }

        var pad = pads[0];
        // Only the first pad decides the view. If it is not connected, the old Details text is
        // kept, which reads the bound property and so must run before Gamepad is replaced.
        return pad.IsConnected
            ? GamepadView.Connected(pad)
            : new GamepadView($"{pads.Count} Mandos Detectados", Gamepad.Details, false);
    }

    private void UpdateLatency()
    {
        // Defaults when nothing is measured yet: 1.0 ms polling lag and a 4.17 ms frame period.
        // For a 60 Hz display the frame period would instead be about 16.67 ms.
        var pollingLagMs = _mouseStats?.TheoreticalInputLagMs ?? 1.0;
        var framePeriodMs = _currentDisplay?.FrameTimeMs ?? 4.17;
        Latency = LatencyMatrix.Compute(
            pollingLagMs,
            _superBoost?.IsSuperBoostActive ?? false,
            framePeriodMs);
    }

    private async Task ToggleMouseBenchAsync(CancellationToken ct)
    {
        if (_monitor is null)
        {
            return;
        }

        if (!_monitor.IsMonitoring)
        {
            // With no provider the handle is IntPtr.Zero, so the monitor is started without a
            // window handle; what it does with that is up to the monitor.
            var hwnd = WindowHandleProvider?.Invoke() ?? IntPtr.Zero;
            await _monitor.StartMonitoringAsync(hwnd, ct)
                .ConfigureAwait(true);
            // Remove before add keeps exactly one subscription when a previous start left the
            // handler attached, so each stats event is handled once rather than twice.
            _monitor.MouseStatsUpdated -= OnMouseStatsUpdated;
            _monitor.MouseStatsUpdated += OnMouseStatsUpdated;
            // Cleared only after start succeeds; if start throws, the frozen flag and the running
            // flag keep their stopped values.
            _mouseInstantHzFrozen = false; // re-armed: resume live per-report Hz
            // Re-apply the current foreground state right after start so the monitor does not
            // count reports as foreground while the main window is still inactive.
            _monitor.SetForegroundState(_isMainWindowActive);
            // Set last, so the bench only appears running once the monitor started and the handler
            // is attached.
            IsMouseBenchRunning = true;
        }
        else
        {
            await _monitor.StopMonitoringAsync().ConfigureAwait(true);
            _monitor.MouseStatsUpdated -= OnMouseStatsUpdated;
            // After unsubscribing, pin the live report rate to "—" so the post-Stop reading is
            // unmistakably stale rather than frozen on the last sampled value. Only re-armed
            // when benchmaking restarts.
            _mouseInstantHzFrozen = true;
            // Freezing the current view covers the case where no further stats event arrives after
            // stopping.
            Mouse = Frozen(Mouse);
            IsMouseBenchRunning = false;
        }
    }

    private async Task ToggleGamepadBenchAsync(CancellationToken ct)
    {
        if (_monitor is null)
        {
            return;
        }

        if (!_monitor.IsGamepadMonitoring)
        {
            // Subscribing before the start awaits means the first gamepad events raised during
            // start-up are not lost; the remove-then-add pair keeps the handler attached once.
            _monitor.GamepadStatsUpdated -= OnGamepadStatsUpdated;
            _monitor.GamepadStatsUpdated += OnGamepadStatsUpdated;
            await _monitor.StartGamepadMonitoringAsync(ct).ConfigureAwait(true);
            IsGamepadBenchRunning = true;
            Gamepad = Gamepad with { Details = "Muestreando mando en vivo...\nMueve los joysticks en círculos o presiona gatillos para medir la tasa exacta." };
        }
        else
        {
            await _monitor.StopGamepadMonitoringAsync().ConfigureAwait(true);
            _monitor.GamepadStatsUpdated -= OnGamepadStatsUpdated;
            // The running flag is cleared only after the stop completes; if the stop throws, the
            // UI keeps showing the bench as running.
            IsGamepadBenchRunning = false;
        }
    }

    private void ShowToggleError(string prefix, Exception ex)
        => _dialogs.Error("Error", prefix + ex.Message);

    /// <summary>
    /// Fires when the main window gains foreground focus. Dispatched to the UI thread so the
    /// IsMainWindowActive binding and the ShowBackgroundWarning banner re-evaluate immediately.
    /// </summary>
    private void OnWindowActivated()
    {
        _ui.Post(() => ApplyActivation(true), Logger, nameof(ApplyActivation));
    }

    /// <summary>
    /// Fires when the main window loses foreground focus. Dispatched to the UI thread so the
    /// foreground-hint banner shows why polling has stalled.
    /// </summary>
    private void OnWindowDeactivated()
    {
        _ui.Post(() => ApplyActivation(false), Logger, nameof(ApplyActivation));
    }

    private void ApplyActivation(bool active)
    {
        // Activation posts can still arrive after Dispose has unsubscribed, because they were
        // queued earlier; this check stops them writing to a disposed instance.
        if (_disposed)
        {
            return;
        }

        IsMainWindowActive = active;

        if (_isMouseBenchRunning)
        {
            _monitor?.SetForegroundState(active);
        }
    }

    /// <summary>
    /// UI throttle for high-frequency mouse stat events: at most one repaint every
    /// <see cref="UiThrottleInterval"/> (50 ms). Events arriving while the throttle is closed
    /// are dropped; the next accepted event carries the newest stats.
    /// </summary>
    private void OnMouseStatsUpdated(MousePollingRateStats stats)
    {
        // The throttle check runs on the worker thread before posting, so dropped events never
        // queue a dispatcher item. At 1000 Hz with a 50 ms window, roughly 49 of every 50 events
        // are discarded here.
        if (_disposed || !_mouseThrottle.TryEnter())
        {
            return;
        }

        // The stats instance captured here is the one that passed the throttle; later events
        // dropped inside the same window never replace it, so the view shows the state at the
        // window's opening event.
        _ui.Post(() =>
        {
            ApplyMouseStats(stats);

            // Per-device sub-row refresh: re-snapshot on the same throttled UI
            // tick, reusing _mouseThrottle so no per-device timer or throttle is added.
            RefreshDevices();
        }, Logger, nameof(ApplyMouseStats));
    }

    /// <summary>
    /// Snapshots the monitor's per-device polling rates into <see cref="Devices"/> —
    /// UI thread only (fed by the already-throttled <c>OnMouseStatsUpdated</c> /
    /// <c>OnGamepadStatsUpdated</c> ticks). The snapshot list is replaced wholesale, so the
    /// bound ItemsControl repaints the newest snapshot.
    /// </summary>
    private void RefreshDevices()
    {
        if (_disposed || _monitor is null)
        {
            return;
        }

        var rows = _monitor.GetPollingDevices();
        // A null result from the monitor is shown as an empty list, which hides the per-device
        // section through HasDevices.
        Devices = rows is null
            ? Array.Empty<PollingDeviceRow>()
            : rows.Select(d => PollingDeviceRowFactory.From(d, DeclaredPollingHz)).ToList();
    }

    /// <summary>
    /// UI throttle for gamepad telemetry events: at most one repaint every
    /// <see cref="UiThrottleInterval"/> (50 ms). Events arriving while the throttle is closed
    /// are dropped.
    /// </summary>
    private void OnGamepadStatsUpdated(GamepadTelemetryInfo pad)
    {
        if (_disposed || !_gamepadThrottle.TryEnter())
        {
            return;
        }

        _ui.Post(() =>
        {
            RenderGamepad(pad);
            RefreshDevices();
        }, Logger, nameof(RenderGamepad));
    }

    private void RenderGamepad(GamepadTelemetryInfo pad)
    {
        if (_disposed || !pad.IsConnected)
        {
            return;
        }

        Gamepad = GamepadView.Connected(pad);
    }
}
