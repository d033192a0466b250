using System.Collections.Generic;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Source of the per-monitor <b>display</b> data: connected displays and their refresh
/// settings. Isolated behind an interface — like <see cref="IXInputApi"/> and
/// <see cref="IRawInputRegistrar"/> — so its consumers run on tests.
/// </summary>
public interface IDisplayNativeSource
{
    /// <summary>
    /// Connected displays with the refresh rate they are currently running at, their
    /// identity and desktop layout.
    /// </summary>
    IReadOnlyList<RawDisplayDeviceMode> EnumerateDisplays();
}
