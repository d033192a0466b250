using System.Diagnostics;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Adaptador real a XInput. Muestrea con la API nativa y delega el
/// cálculo en <see cref="GamepadSlotTracker"/>. Si la DLL de XInput no está
/// disponible, <see cref="IXInputApi.GetState"/> devuelve error y el monitor
/// queda inactivo: XInput no se lee por memoria.
/// </summary>
public sealed class Win32XInputNativeSource : IXInputNativeSource
{
    private const uint ErrorSuccess = 0;
    private const int XUserMaxCount = 4;

    private readonly IXInputApi _api;
    private readonly Func<long> _clock;
    /// <summary>
    /// There are four XInput user slots, indexes 0 to 3, each tracked separately.
    /// </summary>
    private readonly GamepadSlotTracker[] _slots = new GamepadSlotTracker[XUserMaxCount];

    public Win32XInputNativeSource(IXInputApi? api = null, Func<long>? clock = null, long? timestampFrequency = null)
    {
        _api = api ?? new Win32XInputApi();
        _clock = clock ?? Stopwatch.GetTimestamp;
        // Clock and frequency must share units; a test clock without a matching frequency would
        // distort Hz and ms.
        var frequency = timestampFrequency ?? Stopwatch.Frequency;

        for (var index = 0; index < XUserMaxCount; index++)
        {
            _slots[index] = new GamepadSlotTracker(frequency);
        }
    }

    public void SampleConnectedGamepads()
    {
        for (uint index = 0; index < XUserMaxCount; index++)
        {
            try
            {
                SampleSlot(index);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Un fallo en una ranura no detiene el muestreo del resto.
            }
        }
    }

    private void SampleSlot(uint index)
    {
        if (_api.GetState(index, out var packetNumber) != ErrorSuccess)
        {
            return; // Mando ausente: no hay nada que registrar.
        }

        var slot = _slots[index];
        // Capabilities are requested only until they load once; if the call fails, it is retried
        // on the next sample.
        if (!slot.CapabilitiesLoaded && _api.GetCapabilities(index, out var wireless) == ErrorSuccess)
        {
            slot.SetCapabilities(wireless);
        }

        // The packet is recorded after the capabilities, so the first packet already has its type
        // when it is recorded.
        slot.RecordPacket(packetNumber, _clock());
    }

    public IReadOnlyList<RawGamepadState> QueryConnectedGamepads()
    {
        var states = new List<RawGamepadState>(XUserMaxCount);

        for (uint index = 0; index < XUserMaxCount; index++)
        {
            try
            {
                // It queries connection again instead of relying on tracker data, so a controller
                // that was unplugged disappears at once.
                if (_api.GetState(index, out _) != ErrorSuccess)
                {
                    continue;
                }

                var snapshot = _slots[index].Snapshot();
                // Rounding happens only here; the tracker keeps full precision.
                states.Add(new RawGamepadState(
                    (int)index,
                    true,
                    Math.Round(snapshot.MeasuredHz, 1),
                    Math.Round(snapshot.JitterMs, 2),
                    Math.Round(snapshot.LatencyMs, 2),
                    snapshot.ControllerType,
                    snapshot.HasData));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Una ranura con mal estado se omite sin romper el resto de metros.
            }
        }

        return states;
    }
}
