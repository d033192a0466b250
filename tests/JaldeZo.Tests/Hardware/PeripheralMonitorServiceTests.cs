/*
 * Drives PeripheralMonitorService with nested classes in place of the native keyboard, XInput and
 * Raw Input registration sources. A RawInputTestKit's aggregator receives the synthetic mouse
 * reports. The tests cover the tab snapshot, the mouse bench from start to stop (including failed
 * registration) and the gamepad bench. Published events are awaited with a five-second limit.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Hardware;

namespace JaldeZo.Tests.Hardware;

public sealed class PeripheralMonitorServiceTests
{
    /// <summary>
    /// Caps each wait for an event, so a publish that never comes fails the test instead of hanging
    /// it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Registration fails with code 5 only when built with false. Unregistered counts how many
    /// times the service releases registration.
    /// </summary>
    private sealed class Registrar(bool succeeds) : IRawInputRegistrar
    {
        public int Unregistered { get; private set; }

        public RawInputRegistrationResult Register(nint windowHandle) => new(succeeds, succeeds ? 0 : 5, "Register");

        public RawInputRegistrationResult Unregister()
        {
            Unregistered++;
            return new(true, 0, "Unregister");
        }
    }

    private sealed class Keyboard : IKeyboardNativeSource
    {
        /// <summary>
        /// Raw settings (0, 31), which the service is expected to map to a 250 ms delay and a rate
        /// of 30.
        /// </summary>
        public (int, int) GetKeyboardSettings() => (0, 31);
    }

    private sealed class Pads : IXInputNativeSource
    {
        public int Samples { get; private set; }

        public void SampleConnectedGamepads() => Samples++;

        /// <summary>
        /// HasData turns true only after SampleConnectedGamepads has run, which shows whether a
        /// bench actually sampled.
        /// </summary>
        public IReadOnlyList<RawGamepadState> QueryConnectedGamepads() =>
            [new RawGamepadState(1, true, 250, 0.4, 4, "Xbox / High-Polling Wired Controller", Samples > 0)];
    }

    private static PeripheralMonitorService Service(RawInputTestKit kit, IRawInputRegistrar registrar, Pads? pads = null) =>
        new(new Keyboard(), pads ?? new Pads(), kit.Aggregator, registrar);

    [Fact]
    public void TabSnapshotMapsKeyboardSettingsAndConnectedPads()
    {
        var service = Service(new RawInputTestKit(), new Registrar(true));

        var keyboard = service.GetKeyboardTelemetry();
        Assert.Equal((250, 30), (keyboard.RepeatDelayMs, keyboard.RepeatSpeedRate));
        var pad = Assert.Single(service.GetConnectedGamepads());
        // Before any sampling, the tab snapshot shows the pad's 250 Hz XInput estimate with no
        // data.
        Assert.Equal((1, 250d, MeasurementSource.XInputEstimate, false), (pad.DeviceIndex, pad.PollingRateHz, pad.Source, pad.HasData));
    }

    [Fact]
    public async Task MouseBenchPublishesTheMeasuredMouseIgnoresBackgroundInputAndUnregisters()
    {
        var kit = new RawInputTestKit();
        var registrar = new Registrar(true);
        var service = Service(kit, registrar);
        await service.StartMonitoringAsync(0, default);
        // Two seconds at 1000 Hz arrive in the foreground. The third second arrives after focus is
        // lost and must not count, so the sample count is 2000 and not 3000.
        kit.MoveMouse(0x10, 1000, 2);
        service.SetForegroundState(false);
        kit.MoveMouse(0x10, 1000, 1);

        var published = new TaskCompletionSource<MousePollingRateStats>();
        service.MouseStatsUpdated += stats => published.TrySetResult(stats);
        var stats = await published.Task.WaitAsync(Wait);
        // "dev16" is the display name the kit's catalog gives handle 0x10.
        Assert.Equal((2000L, 1000d, MeasurementSource.RawInputMouse, "dev16"), (stats.SampleCount, stats.Sustained1sHz, stats.Source, stats.DeviceName));
        Assert.Equal("Estable", stats.StabilityRating);

        await service.StopMonitoringAsync();
        Assert.False(service.IsMonitoring);
        // Stopping must release the Raw Input registration exactly once.
        Assert.Equal(1, registrar.Unregistered);
    }

    [Fact]
    public async Task MouseBenchThatCannotRegisterDoesNotStart()
    {
        var service = Service(new RawInputTestKit(), new Registrar(false));

        // The registrar's code must reach the exception message, and the bench must stay off.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.StartMonitoringAsync(0, default));
        Assert.Contains("error 5", error.Message);
        Assert.False(service.IsMonitoring);
    }

    [Fact]
    public async Task GamepadBenchSamplesXInputAndPublishesEachPad()
    {
        var pads = new Pads();
        var service = Service(new RawInputTestKit(), new Registrar(true), pads);
        var published = new TaskCompletionSource<GamepadTelemetryInfo>();
        service.GamepadStatsUpdated += pad => published.TrySetResult(pad);

        // The bench samples XInput before publishing, so the pad it publishes already has data.
        await service.StartGamepadMonitoringAsync(default);
        var pad = await published.Task.WaitAsync(Wait);
        await service.StopGamepadMonitoringAsync();

        Assert.True(pad.HasData);
        Assert.False(service.IsGamepadMonitoring);
        Assert.True(pads.Samples > 0);
    }
}
