using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Nombre corto de reserva de un dispositivo Raw Input sin nombre de producto: su tipo y su
/// VID:PID, o su manejador en hexadecimal cuando la ruta no los trae.
/// </summary>
internal static class RawDeviceNameFormatter
{
    public static string Short(string path, RawDeviceKind kind, nint device)
    {
        var label = kind == RawDeviceKind.Mouse ? "Ratón" : "HID";
        var identity = DeviceIdentity.Parse(path, null);
        return identity.HasVidPid
            ? $"{label} {identity.VidPidCompact}"
            : $"{label} 0x{device.ToInt64():X}";
    }
}
