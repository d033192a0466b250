using System.Diagnostics;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Monitor de periféricos de la pestaña Periféricos. Ratón: un hilo dedicado de Raw Input
/// alimenta el <see cref="RawInputAggregator"/> y un bucle publica cada 50 ms las cifras del
/// ratón con más actividad. Mando: un bucle de ≈125 Hz muestrea XInput y publica cada mando
/// conectado. Teclado: los ajustes de repetición de Windows.
/// </summary>
public sealed class PeripheralMonitorService : IPeripheralMonitorService, IDisposable
{
    private static readonly TimeSpan MouseStatsInterval = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan GamepadInterval = TimeSpan.FromMilliseconds(8);

    private readonly IKeyboardNativeSource _keyboard;
    private readonly IXInputNativeSource _xinput;
    private readonly RawInputAggregator _aggregator;
    private readonly IRawInputRegistrar _registrar;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _mouseCts;
    private Task _mouseLoop = Task.CompletedTask;
    private CancellationTokenSource? _gamepadCts;
    private Task _gamepadLoop = Task.CompletedTask;

    public PeripheralMonitorService(IKeyboardNativeSource keyboard, IXInputNativeSource xinput)
        : this(keyboard, xinput, new RawInputAggregator(new Win32RawDeviceCatalog(), Stopwatch.GetTimestamp, Stopwatch.Frequency), null)
    {
    }

    /// <summary>Lets tests hand in the aggregator and a registrar with no real window.</summary>
    internal PeripheralMonitorService(IKeyboardNativeSource keyboard, IXInputNativeSource xinput, RawInputAggregator aggregator, IRawInputRegistrar? registrar)
    {
        _keyboard = keyboard ?? throw new ArgumentNullException(nameof(keyboard));
        _xinput = xinput ?? throw new ArgumentNullException(nameof(xinput));
        _aggregator = aggregator ?? throw new ArgumentNullException(nameof(aggregator));
        _registrar = registrar ?? new DedicatedRawInputThread(aggregator);
    }

    public event Action<MousePollingRateStats>? MouseStatsUpdated;

    public event Action<GamepadTelemetryInfo>? GamepadStatsUpdated;

    public bool IsMonitoring => _mouseCts is not null;

    public bool IsGamepadMonitoring => _gamepadCts is not null;

    /// <summary>
    /// The dedicated Raw Input thread already counts every report, so a timestamp from the
    /// caller's own window hook adds nothing and is not counted twice.
    /// </summary>
    public void RecordMouseSample(long timestampTicks)
    {
    }

    /// <summary>Delay index 0–3 is 250–1000 ms; speed index 0–31 is ≈2.5–30 repeats/s.</summary>
    public KeyboardTelemetryInfo GetKeyboardTelemetry()
    {
        var (delay, speed) = _keyboard.GetKeyboardSettings();
        var repeatsPerSecond = (int)Math.Round(2.5 + Math.Clamp(speed, 0, 31) * 27.5 / 31);
        return new KeyboardTelemetryInfo((Math.Clamp(delay, 0, 3) + 1) * 250, repeatsPerSecond, 0, false);
    }

    public IReadOnlyList<GamepadTelemetryInfo> GetConnectedGamepads() =>
        _xinput.QueryConnectedGamepads().Select(ToTelemetry).ToList();

    public async Task StartMonitoringAsync(nint hwnd, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsMonitoring) return;
            _aggregator.Reset();
            var result = await Task.Run(() => _registrar.Register(hwnd), ct).ConfigureAwait(false);
            if (!result.Success)
                throw new InvalidOperationException($"No se pudo registrar Raw Input para el ratón ({result.Operation}, error {result.Win32Error}).");
            _mouseCts = new CancellationTokenSource();
            _mouseLoop = PublishMouseStatsAsync(_mouseCts.Token);
        }
        finally { _gate.Release(); }
    }

    public async Task StopMonitoringAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_mouseCts is not { } cts) return;
            _mouseCts = null;
            await cts.CancelAsync().ConfigureAwait(false);
            await _mouseLoop.ConfigureAwait(false);
            cts.Dispose();
            await Task.Run(_registrar.Unregister).ConfigureAwait(false);
            _aggregator.SetCapturePaused(false);
        }
        finally { _gate.Release(); }
    }

    public void SetForegroundState(bool active) => _aggregator.SetCapturePaused(!active);

    public IReadOnlyList<DevicePollingInfo>? GetPollingDevices() => _aggregator.GetDevices();

    public async Task StartGamepadMonitoringAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsGamepadMonitoring) return;
            _gamepadCts = new CancellationTokenSource();
            var token = _gamepadCts.Token;
            _gamepadLoop = Task.Run(() => SampleGamepadsAsync(token), CancellationToken.None);
        }
        finally { _gate.Release(); }
    }

    public async Task StopGamepadMonitoringAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_gamepadCts is not { } cts) return;
            _gamepadCts = null;
            await cts.CancelAsync().ConfigureAwait(false);
            await _gamepadLoop.ConfigureAwait(false);
            cts.Dispose();
        }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        StopMonitoringAsync().GetAwaiter().GetResult();
        StopGamepadMonitoringAsync().GetAwaiter().GetResult();
        _gate.Dispose();
    }

    /// <summary>Mouse stats of the most recently active mouse; none yet gives an empty record ("sin datos").</summary>
    internal MousePollingRateStats CurrentMouseStats()
    {
        if (_aggregator.GetActive(PollingDeviceKind.Mouse) is not { } d) return new MousePollingRateStats();
        var intervalMs = d.AverageHz > 0 ? 1000.0 / d.AverageHz : 0;
        return new MousePollingRateStats(d.CurrentHz, d.AverageHz, d.PeakHz, d.TotalReports, d.JitterMicroseconds, intervalMs, Stability(d.JitterMicroseconds, intervalMs))
        {
            Sustained1sHz = d.Sustained1sHz,
            P95Hz = d.P95Hz,
            Source = d.Source,
            DeviceName = d.ShortName,
        };
    }

    // Jitter relative to the mean report interval: under 10 % steady, under 25 % variable.
    private static string Stability(double jitterUs, double intervalMs)
    {
        if (intervalMs <= 0) return "--";
        var ratio = jitterUs / (intervalMs * 1000);
        return ratio < 0.10 ? "Estable" : ratio < 0.25 ? "Variable" : "Inestable";
    }

    private async Task PublishMouseStatsAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(MouseStatsInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                MouseStatsUpdated?.Invoke(CurrentMouseStats());
        }
        catch (OperationCanceledException)
        {
            // Parada pedida.
        }
    }

    private async Task SampleGamepadsAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(GamepadInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                _xinput.SampleConnectedGamepads();
                foreach (var pad in GetConnectedGamepads())
                    GamepadStatsUpdated?.Invoke(pad);
            }
        }
        catch (OperationCanceledException)
        {
            // Parada pedida.
        }
    }

    private static GamepadTelemetryInfo ToTelemetry(RawGamepadState s) =>
        new(s.UserIndex, s.IsConnected, s.PollingRateHz, s.JitterMs, s.InputLatencyMs, s.ControllerType)
        {
            HasData = s.HasData,
            Source = MeasurementSource.XInputEstimate,
        };
}
