using System.Runtime.InteropServices;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Catálogo real de handles Raw Input. La ruta del dispositivo se lee con
/// <c>GetRawInputDeviceInfo</c>; el nombre legible usa una consulta HID sin
/// acceso de lectura ni escritura. Cualquier fallo devuelve un nombre corto
/// formateado a partir de la ruta.
/// </summary>
public sealed class Win32RawDeviceCatalog : IRawDeviceCatalog
{
    // El dispositivo se abre sin acceso y compartiendo lectura y escritura
    // para no competir con el driver que ya lo tiene abierto.
    private const uint FileShareReadWrite = 0x00000003;
    private const uint OpenExisting = 3;
    private const int ProductBytes = 256; // WCHAR[128]

    public RawDeviceDescription Describe(nint device, RawDeviceKind kind)
    {
        var path = ReadDevicePath(device);
        // With no path there is nothing to open, so the name query is skipped and the fallback
        // name is used.
        var name = path.Length > 0 ? ReadProductName(path) : null;

        var friendly = string.IsNullOrWhiteSpace(name)
            ? RawDeviceNameFormatter.Short(path, kind, device)
            : name.Trim();

        // When there is no path, the hex handle serves as a stable identifier, for example 0x1A2B.
        return new RawDeviceDescription(path.Length > 0 ? path : $"0x{device.ToInt64():X}", friendly, kind);
    }

    internal static string ReadDevicePath(nint device)
    {
        uint size = 0;
        // The first call passes no buffer and receives the length in characters, not in bytes.
        if (RawInputNative.GetRawInputDeviceInfo(device, RawInputNative.RIDI_DEVICENAME, nint.Zero, ref size) == uint.MaxValue
            || size == 0)
        {
            return string.Empty;
        }

        // The size is given in WCHARs, so it is doubled to get bytes.
        var buffer = Marshal.AllocHGlobal((int)size * sizeof(char));
        try
        {
            return RawInputNative.GetRawInputDeviceInfo(device, RawInputNative.RIDI_DEVICENAME, buffer, ref size) != uint.MaxValue
                ? Marshal.PtrToStringUni(buffer) ?? string.Empty
                : string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    internal static string? ReadProductName(string path)
    {
        try
        {
            // An access mask of 0 allows attribute queries without the read permission that a
            // keyboard or mouse driver may refuse.
            using var handle = RawInputNative.CreateFile(path, 0, FileShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);
            if (handle.IsInvalid)
            {
                return null;
            }

            var buffer = new byte[ProductBytes];
            // The buffer size is given in bytes, so 256 bytes hold 128 WCHARs, the limit for this
            // call.
            if (!RawInputNative.HidD_GetProductString(handle, buffer, (uint)ProductBytes))
            {
                return null;
            }

            // El buffer es WCHAR[] recortado: el primer cero termina la cadena.
            var text = System.Text.Encoding.Unicode.GetString(buffer);
            var end = text.IndexOf('\0');
            // With no terminator the whole 128-character buffer is returned as it is.
            return end >= 0 ? text[..end] : text;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
        {
            // Sin la DLL o la exportación necesaria no hay nombre legible.
            return null;
        }
    }
}
