using System;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Source of the <b>static description</b> of one Raw Input device. Isolated behind an
/// interface — like <see cref="IXInputApi"/> and <see cref="IRawInputRegistrar"/> — so its
/// consumers run on tests with no attached hardware.
/// </summary>
public interface IRawDeviceCatalog
{
    /// <summary>
    /// Takes the Raw Input device handle together with the kind it was enumerated as.
    /// </summary>
    RawDeviceDescription Describe(IntPtr device, RawDeviceKind kind);
}
