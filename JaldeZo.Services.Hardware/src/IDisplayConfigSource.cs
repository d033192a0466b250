namespace JaldeZo.Services.Hardware;

/// <summary>
/// Source of the per-monitor <b>display configuration</b> that the device/display
/// enumeration does not carry: whether HDR is active on each display. Isolated behind an
/// interface — like <see cref="IDisplayNativeSource"/>, <see cref="IXInputApi"/> and
/// <see cref="IRawInputRegistrar"/> — so its consumers run on tests with no real display
/// configuration.
/// </summary>
internal interface IDisplayConfigSource
{
    /// <summary>
    /// Whether HDR is turned <b>on</b> on the monitor with the given GDI device name.
    /// Returns <see langword="false"/> when the configuration cannot be queried for it.
    /// </summary>
    bool TryGetHdrState(string deviceName, out bool isHdrEnabled);
}
