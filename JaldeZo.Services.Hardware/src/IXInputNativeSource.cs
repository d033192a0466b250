namespace JaldeZo.Services.Hardware;

/// <summary>
/// Source of the XInput gamepad slots the peripheral monitor samples. Isolated behind an
/// interface — like <see cref="IXInputApi"/> — so its consumers run on tests with no pad.
/// </summary>
public interface IXInputNativeSource
{
    /// <summary>Samples every slot once; the poll loop calls it at about 125 Hz.</summary>
    void SampleConnectedGamepads();

    /// <summary>The connected pads with the cadence measured so far.</summary>
    IReadOnlyList<RawGamepadState> QueryConnectedGamepads();
}
