namespace JaldeZo.Services.Hardware;

/// <summary>Raw Input device kind the probes look for: mice and generic HID.</summary>
public enum RawDeviceKind
{
    /// <summary><c>RIM_TYPEMOUSE</c> — mice.</summary>
    Mouse,

    /// <summary><c>RIM_TYPEHID</c> — generic HID devices; gamepads live here.</summary>
    Hid,
}
