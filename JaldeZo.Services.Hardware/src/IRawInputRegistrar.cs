using System;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// (Un)registration of <c>WM_INPUT</c> for the devices the probes describe, over a window
/// handle. Isolated behind an interface — like <see cref="IXInputApi"/> — so the probes run
/// on tests with no real window or devices.
/// </summary>
public interface IRawInputRegistrar
{
    /// <summary>Registers the probed devices for Raw Input over <paramref name="windowHandle"/>.</summary>
    RawInputRegistrationResult Register(IntPtr windowHandle);

    /// <summary>Stops receiving Raw Input.</summary>
    RawInputRegistrationResult Unregister();
}
